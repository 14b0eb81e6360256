/*
 * The FortuneKit colour skin: the 桐薄鼠 (kiri-usunezumi) greys with a deep green accent
 * (#0E6E5C), built in code as one ResourceDictionary of brushes and merged into the
 * application's resources. Views reach the brushes by key through DynamicResource.
 */
using System.Windows;
using System.Windows.Media;

namespace FortuneKit.Wpf;

/// <summary>桐薄鼠の配色をアプリ全体へ適用する。</summary>
public static class FortuneSkin
{
    /// <summary>配色が適用済みか。</summary>
    public static bool IsActive { get; private set; }

    public static void Apply(System.Windows.Application application)
    {
        var palette = new ResourceDictionary
        {
            ["FortuneBackgroundBrush"] = Brush(0xF4, 0xF3, 0xF2),
            ["FortuneSurfaceBrush"] = Brush(0xFF, 0xFF, 0xFF),
            ["FortuneNavigationBrush"] = Brush(0xE3, 0xE1, 0xE0),
            ["FortuneBorderBrush"] = Brush(0xC9, 0xC6, 0xC5),
            ["FortuneMutedTextBrush"] = Brush(0x7A, 0x76, 0x75),
            ["FortuneTextBrush"] = Brush(0x2E, 0x2B, 0x2A),
            ["FortuneAccentBrush"] = Brush(0x0E, 0x6E, 0x5C),
        };
        application.Resources.MergedDictionaries.Add(palette);
        IsActive = true;
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
