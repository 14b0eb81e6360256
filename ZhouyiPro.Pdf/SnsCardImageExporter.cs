/*
 * Draws the social-media cards as PNG images with SkiaSharp, 1080×1080 (Square) or 1080×1350
 * (Portrait), on a white, navy or kinari ground, in the Mincho the PDF reports use. The content
 * comes from SnsContentBuilder over the hexagram of the day: today's hexagram (its six lines drawn
 * as bars), the seven days from the request's date, or the upper trigram of today's hexagram. The
 * practitioner's initial, store name and tagline sign every card. Files are named by
 * SnsCardFileNaming; ExportWeek writes one card for each of the seven days from the request's
 * date. A failure returns an empty OutputPath and the reason.
 */
using FortuneKit.Pdf;
using SkiaSharp;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Pdf;

namespace ZhouyiPro.Desktop.Rendering;

public interface ISnsCardImageExporter
{
    SnsCardExportResult Export(SnsCardExportRequest request);

    /// <summary>
    /// Returns one result per day for seven consecutive days, failures included.
    /// </summary>
    IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request);
}

/// <summary>SNS 投稿用のカード画像（PNG）を書き出す。</summary>
public sealed class SnsCardImageExporter(IZhouyiEngine engine, IHexagramMasterProvider master) : ISnsCardImageExporter
{
    /// <summary>
    /// All layout coordinates assume a 1080-wide canvas. Center is 540.
    /// </summary>
    private const int Width = 1080, Margin = 96, Center = Width / 2;
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so index 0 gives 日.
    /// </summary>
    private const string Weekdays = "日月火水木金土";

    /// <summary>
    /// Font files are loaded once, on first use, and any that SKTypeface.FromFile cannot load
    /// (null) are dropped. If none load, Font falls back to SKTypeface.Default.
    /// </summary>
    private static readonly Lazy<SKTypeface[]> Faces = new(() => PdfFonts
        .ResolveFiles(SimplePdfReport.FontDirectory, SimplePdfReport.BundledFontFiles)
        .Select(f => SKTypeface.FromFile(f)).OfType<SKTypeface>().ToArray());

    /// <summary>Ground, main text, secondary text and the gold of rules and labels.</summary>
    private sealed record Colours(string Paper, string Ink, string Sub, string Gold);

    public SnsCardExportResult Export(SnsCardExportRequest request)
    {
        // Height is chosen before the try so that the failure result can still report the card
        // size.
        var height = request.Size == SnsCardSizeKind.Portrait ? 1350 : 1080;
        try
        {
            // Any theme other than Navy or Kinari gets the white ground.
            var colours = request.ColorTheme switch
            {
                SnsCardColorThemeKind.Navy => new Colours("#1F3656", "#FFFFFF", "#C9D2E0", "#D8B86A"),
                SnsCardColorThemeKind.Kinari => new Colours("#F5EFE1", "#2B2620", "#6B6257", "#A4823F"),
                _ => new Colours("#FFFFFF", "#1F3656", "#59606B", "#A4823F"),
            };
            using var surface = SKSurface.Create(new SKImageInfo(Width, height));
            var card = new Card(surface.Canvas, colours);
            // The ground and frame are drawn before the translation below, so they cover the full
            // card height.
            surface.Canvas.Clear(SKColor.Parse(colours.Paper));
            card.Frame(height);

            var daily = DailyHexagramService.Compute(engine, request.Date);
            var date = $"{request.Date:yyyy年M月d日}（{Weekdays[(int)request.Date.DayOfWeek]}）";
            // Content is laid out for a 1080 square and centred vertically. Portrait shifts it
            // (1350−1080)/2 = 135 px down, and Square shifts it 0.
            surface.Canvas.Translate(0, (height - 1080) / 2f);
            switch (request.Template)
            {
                case SnsCardTemplateKind.WeekIntro:
                    var days = Enumerable.Range(0, 7).Select(i => request.Date.AddDays(i))
                        .Select(d => (d, DailyHexagramService.Compute(engine, d))).ToList();
                    card.Header($"{request.Date:M月d日}〜{request.Date.AddDays(6):M月d日}", "今週の卦");
                    // Rows start at 290 and step by 82, so the seventh row's keyword baseline
                    // lands at 290+6×82+70 = 852.
                    var row = 290f;
                    foreach (var day in SnsContentBuilder.BuildWeekIntro(request.Date, days).Days)
                    {
                        card.Text($"{day.Date:M/d}（{Weekdays[(int)day.Date.DayOfWeek]}）", Margin + 20, row + 36, 32, colours.Sub, align: SKTextAlign.Left);
                        card.Text($"第{day.HexagramNo}卦 {day.HexagramName}", 360, row + 36, 36, colours.Ink, true, SKTextAlign.Left);
                        // The keyword may run up to 1080−96−380 = 604 px from x 360 before it is
                        // cut with "…".
                        card.Text(day.Keyword, 360, row + 70, 24, colours.Sub, align: SKTextAlign.Left, maxWidth: Width - Margin - 380);
                        row += 82;
                    }

                    break;
                case SnsCardTemplateKind.TrigramKeyword:
                    // First throws when no trigram matches the name. The catch then turns this
                    // into a failure result.
                    var upper = master.GetTrigrams().First(t => t.Name == daily.Reading.Primary.UpperTrigramName);
                    var trigram = SnsContentBuilder.BuildTrigramKeyword(daily, upper);
                    card.Header(date, "今日の上卦");
                    card.Text(trigram.TrigramName, Center, 470, 190, colours.Ink, true);
                    card.Text(trigram.TrigramReading, Center, 530, 40, colours.Sub);
                    // Three bars 26 high with gaps of 18, starting at 575, end at 575+2×44+26 =
                    // 689.
                    card.Bars(upper.Lines3, 575, 300, 26, 18);
                    card.Text($"象：{trigram.Element}", Center, 765, 42, colours.Ink);
                    card.Text($"性質：{trigram.Nature}", Center, 830, 42, colours.Ink);
                    break;
                default:
                    var today = SnsContentBuilder.BuildTodayHexagram(daily);
                    card.Header(date, "今日の一卦");
                    card.Text($"第{today.HexagramNo}卦", Center, 300, 36, colours.Gold);
                    card.Text(today.HexagramName, Center, 420, 110, colours.Ink, true);
                    card.Text(today.Reading, Center, 475, 36, colours.Sub);
                    // Six bars 22 high with gaps of 14, starting at 510, end at 510+5×36+22 = 712.
                    card.Bars(daily.Reading.Primary.Lines, 510, 360, 22, 14);
                    card.Text(today.Keyword, Center, 785, 46, colours.Ink, true, maxWidth: Width - 2 * Margin);
                    card.Text(today.ChangingLineSummary, Center, 845, 32, colours.Sub);
                    break;
            }

            // Undoing the translation places the brand row relative to the real bottom of the
            // card, not the centred 1080 block.
            surface.Canvas.ResetMatrix();
            card.Brand(request.Profile, height);
            Directory.CreateDirectory(request.OutputDirectory);
            // The name depends only on template, date, size and theme, and File.Create replaces an
            // existing file of that name.
            var path = Path.Combine(request.OutputDirectory,
                SnsCardFileNaming.BuildFileName(request.Template, request.Date, request.Size, request.ColorTheme));
            using (var image = surface.Snapshot())
            using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
            using (var file = File.Create(path))
            {
                png.SaveTo(file);
            }

            // The byte count is read from the file just written.
            return new SnsCardExportResult(path, Width, height, new FileInfo(path).Length,
                $"SNSカード（{Width}×{height}）を書き出しました：{Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            return new SnsCardExportResult("", Width, height, 0, $"SNSカードを書き出せませんでした：{ex.Message}");
        }
    }

    /// <summary>
    /// Each day is a separate Export with only Date changed, so one day's failure does not stop the
    /// others. Under WeekIntro, each card shows its own seven days.
    /// </summary>
    public IReadOnlyList<SnsCardExportResult> ExportWeek(SnsCardExportRequest request) =>
        Enumerable.Range(0, 7).Select(i => Export(request with { Date = request.Date.AddDays(i) })).ToList();

    /// <summary>The drawing steps of one card on its canvas.</summary>
    private sealed class Card(SKCanvas canvas, Colours colours)
    {
        /// <summary>
        /// A new paint is made on each call. Callers dispose it with using.
        /// </summary>
        private static SKPaint Paint(string colour, bool stroke = false, float width = 0) =>
            new() { Color = SKColor.Parse(colour), IsAntialias = true, IsStroke = stroke, StrokeWidth = width };

        private static SKFont Font(float size, bool bold)
        {
            // Picks the loaded face whose weight is nearest 700 for bold or 500 otherwise. Ties go
            // to the first face in file order.
            var face = Faces.Value.MinBy(f => Math.Abs(f.FontWeight - (bold ? 700 : 500))) ?? SKTypeface.Default;
            // Synthetic emboldening is added only when bold is asked for but the chosen face is
            // lighter than 600.
            return new SKFont(face, size) { Embolden = bold && face.FontWeight < 600, Subpixel = true };
        }

        /// <summary>A line of text at baseline y; text wider than maxWidth is cut with "…".</summary>
        public void Text(string text, float x, float y, float size, string colour, bool bold = false,
            SKTextAlign align = SKTextAlign.Center, float maxWidth = Width - 2 * Margin)
        {
            using var font = Font(size, bold);
            using var paint = Paint(colour);
            // The first pass drops one character and appends "…". Later passes drop the "…" plus
            // one character, e.g. "ABCDE" becomes "ABCD…", then "ABC…". The loop stops at one
            // character even if that still overflows.
            while (text.Length > 1 && font.MeasureText(text) > maxWidth)
            {
                text = text[..^(text.EndsWith('…') ? 2 : 1)] + "…";
            }

            // y is the text baseline, not its top.
            canvas.DrawText(text, x, y, align, font, paint);
        }

        /// <summary>Lines (bottom first, '1' yang) drawn top line first as whole or broken bars.</summary>
        public void Bars(string lines, float top, float width, float barHeight, float gap)
        {
            using var paint = Paint(colours.Ink);
            for (var i = 0; i < lines.Length; i++)
            {
                var y = top + i * (barHeight + gap);
                var left = Center - width / 2;
                // The string lists lines bottom first, so row i reads from the end and the top row
                // shows the last character. Only '1' is solid: any other character draws two 42%
                // segments with a 16% gap, e.g. 126, 48, 126 for width 300.
                if (lines[lines.Length - 1 - i] == '1')
                {
                    canvas.DrawRect(left, y, width, barHeight, paint);
                }
                else
                {
                    canvas.DrawRect(left, y, width * 0.42f, barHeight, paint);
                    canvas.DrawRect(left + width * 0.58f, y, width * 0.42f, barHeight, paint);
                }
            }
        }

        public void Frame(int height)
        {
            using var outer = Paint(colours.Gold, true, 4);
            using var inner = Paint(colours.Gold, true, 1.2f);
            // The outer frame is inset 36 px and the inner one 48 px on every side, for either
            // height.
            canvas.DrawRect(36, 36, Width - 72, height - 72, outer);
            canvas.DrawRect(48, 48, Width - 96, height - 96, inner);
        }

        public void Header(string date, string label)
        {
            Text(date, Center, 150, 40, colours.Ink);
            Text(label, Center, 205, 32, colours.Gold, true);
            using var rule = Paint(colours.Gold, true, 2);
            // A 120 px gold rule sits under the label.
            canvas.DrawLine(Center - 60, 232, Center + 60, 232, rule);
        }

        public void Brand(FortuneKit.Application.Operations.PractitionerProfile profile, int height)
        {
            // The brand row is centred 130 px above the bottom edge, e.g. y 950 for Square and
            // 1220 for Portrait.
            var y = height - 130f;
            // The profile's AccentColor fills the disc only if it parses as a colour. Otherwise
            // the theme gold is used.
            using var disc = Paint(SKColor.TryParse(profile.AccentColor, out _) ? profile.AccentColor : colours.Gold);
            using var ring = Paint(colours.Gold, true, 2);
            canvas.DrawCircle(Margin + 34, y, 34, disc);
            canvas.DrawCircle(Margin + 34, y, 34, ring);
            Text(profile.BrandInitial, Margin + 34, y + 13, 36, "#FFFFFF", true);
            // Name and tagline start at x 184 and are cut to 1080−192−88 = 800 px.
            Text(profile.StoreName, Margin + 88, y - 4, 32, colours.Ink, true, SKTextAlign.Left, Width - 2 * Margin - 88);
            Text(profile.Tagline, Margin + 88, y + 34, 22, colours.Sub, false, SKTextAlign.Left, Width - 2 * Margin - 88);
        }
    }
}
