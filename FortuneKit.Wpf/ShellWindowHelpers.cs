/*
 * Window helpers for the shell: fit a window into the screen's work area (the desktop less the
 * taskbar), and draw a window's content, laid out at a given size without the window being
 * shown, into a PNG file at 96 dpi.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FortuneKit.Wpf;

/// <summary>シェルウィンドウの大きさ合わせと PNG 書き出し。</summary>
public static class ShellWindowHelpers
{
    /// <summary>ウィンドウを作業領域に収め、その中央に置く。</summary>
    public static void SizeToWorkArea(Window window)
    {
        var area = SystemParameters.WorkArea;
        window.Width = double.IsNaN(window.Width) ? area.Width : Math.Min(window.Width, area.Width);
        window.Height = double.IsNaN(window.Height) ? area.Height : Math.Min(window.Height, area.Height);
        window.Left = area.Left + (area.Width - window.Width) / 2;
        window.Top = area.Top + (area.Height - window.Height) / 2;
    }

    /// <summary>表示していないウィンドウの中身を width×height に配置して PNG に描く。</summary>
    public static void RenderToPng(Window window, string path, double width, double height)
    {
        if (window.Content is not UIElement content)
        {
            return;
        }
        var size = new Size(width, height);
        content.Measure(size);
        content.Arrange(new Rect(size));
        content.UpdateLayout();

        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        var background = new DrawingVisual();
        using (var drawing = background.RenderOpen())
        {
            drawing.DrawRectangle(window.Background ?? Brushes.White, null, new Rect(size));
        }
        bitmap.Render(background);
        bitmap.Render(content);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
