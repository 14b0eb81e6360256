/*
 * Turns the SVG text that the view models build (charts, hexagram boards) into an image the views
 * can show: the SVG is drawn through Svg.Skia onto a SkiaSharp bitmap at twice its size, encoded
 * as PNG and loaded as a frozen BitmapImage. Empty text gives no image.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using SkiaSharp;
using Svg.Skia;

namespace FortuneKit.Wpf;

/// <summary>SVG 文字列 → ImageSource。</summary>
public sealed class SvgImageConverter : IValueConverter
{
    private const float Scale = 2f;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string svg || string.IsNullOrWhiteSpace(svg))
        {
            return null;
        }
        using var document = new SKSvg();
        var picture = document.FromSvg(svg);
        if (picture is null || picture.CullRect.Width <= 0 || picture.CullRect.Height <= 0)
        {
            return null;
        }
        var bounds = picture.CullRect;
        using var bitmap = new SKBitmap((int)Math.Ceiling(bounds.Width * Scale), (int)Math.Ceiling(bounds.Height * Scale));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(Scale);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png.ToArray());
        image.EndInit();
        image.Freeze();
        return image;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
