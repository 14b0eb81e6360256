/*
 * Checks each exporter by writing real files into a temporary folder for each test and reading
 * them back. PDFs are read as extracted text, plain text and RTF as bytes, the calendar file as
 * raw lines, and the SNS cards as decoded PNGs. Content comes from the application's builders or
 * seeded readings, so expected fragments are taken from the same data that was exported. Expected
 * strings are passed through NFKC normalization before they are searched in PDF text. Dispose
 * deletes the folder together with everything the exporters wrote.
 */
using System.Text;
using System.Text.RegularExpressions;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using SkiaSharp;
using ZhouyiPro.Application.Learning;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Desktop.Rendering;
using ZhouyiPro.Pdf;
using ZhouyiPro.Text;
using static ZhouyiPro.Tests.Pdf.PdfExporterTests;

namespace ZhouyiPro.Tests.Exporters;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, so these tests do not overlap with
/// the other tests that join this collection.
/// </summary>
[Collection(nameof(Text.PremiumLibraryCollection))]
public sealed class ExporterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string _dir = TestReadings.TempDir();
    private readonly EmbeddedHexagramMasterProvider _master = new();

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Applies NFKC normalization so expected text is compared in the same normalized form as the
    /// text searched in the PDF.
    /// </summary>
    private static string Kc(string s) => s.Normalize(NormalizationForm.FormKC);

    /// <summary>
    /// Fills a mail template for one customer, with the category fixed to "仕事"; for example,
    /// "{customerName} 様" becomes "サンプル 花子 様".
    /// </summary>
    private static string Fill(string template, string name) => template.Replace("{customerName}", name).Replace("{category}", "仕事");

    [Fact]
    public void MailReadingPdfHoldsTheDraft()
    {
        // A fixed seed makes the reading, and so the generated draft, the same on every run.
        var reading = TestReadings.Seeded(20260614);
        var draft = new ZhouyiReadingTextGenerator().Generate(reading, "仕事");
        var t = MailTemplateSet.Default;
        var result = new MailReadingPdfExporter().Export(new MailReadingPdfRequest(
            "サンプル 花子", "仕事", 1600, draft, Fill(t.Greeting, "サンプル 花子"), Fill(t.Closing, "サンプル 花子"), t.Disclaimer, _dir));

        var text = ReadPdf(result.OutputPath, result.PageCount);
        // CharCount counts only the draft, not the greeting, closing or disclaimer.
        Assert.Equal(draft.Length, result.CharCount);
        // Takes the first body line longer than 20 characters that is not a 【】 heading; only its
        // first 16 characters are searched.
        var line = draft.Split('\n').First(l => l.Trim().Length > 20 && !l.StartsWith('【'));
        Assert.Contains(Kc(line.Trim()[..16]), text);
        Assert.Contains(Kc("この度はメール鑑定に"), text);
        Assert.Contains(Kc("専門家へご相談ください"), text);
    }

    [Fact]
    public void LecturerKitPrintsMaskedStepsAsBlanks()
    {
        // A manual cast from six line values, so the reading and the step list are fixed.
        var reading = TestReadings.Manual("777868");
        var steps = LecturerKitContentBuilder.BuildSteps(reading, LecturerKitLevel.Intermediate);
        var quiz = LecturerKitContentBuilder.BuildQuiz(reading, _master, LecturerKitLevel.Intermediate);
        var result = new LecturerKitPdfExporter().Export(new LecturerKitPdfRequest("易占\u3000講師キット", "サンプル 太郎", LecturerKitLevel.Intermediate,
            steps, [new("本卦とは", "立筮で最初に得る卦です。")], quiz, _dir));

        var text = ReadPdf(result.OutputPath, result.PageCount);
        // At Intermediate level this reading masks three steps, and the exporter's count must
        // agree with the steps themselves.
        Assert.Equal(3, result.MaskedStepCount);
        Assert.Equal(steps.Count(s => s.IsMasked), result.MaskedStepCount);
        Assert.All(steps, s => Assert.Contains(Kc(s.Title), text));
        // Masked steps keep their titles on the page, but the start of their bodies must not be
        // printed.
        Assert.All(steps.Where(s => s.IsMasked), s => Assert.DoesNotContain(Kc(s.Body[..12]), text));
        // steps[4] is expected to be unmasked, so its body must be printed.
        Assert.Contains(Kc(steps[4].Body[..12]), text);
        Assert.Contains(Kc(quiz[^1].Question[..10]), text);
        Assert.Contains("立筮で最初に得る卦です", text);
    }

    [Fact]
    public void FollowUpPdfHasADashboardAndALetterPerCustomer()
    {
        var from = new DateOnly(2026, 6, 14);
        var t = MailTemplateSet.Default;
        // Two customers; each letter carries follow-up events detected over three months starting
        // from the window start.
        var letters = new[] { ("C001", "サンプル 花子", new DateOnly(1990, 7, 2)), ("C002", "サンプル 次郎", new DateOnly(1985, 8, 20)) }
            .Select(c => new FollowUpLetterInput(c.Item1, c.Item2, "今月の月運：第11卦「地天泰」",
                ZhouyiFollowUpDetector.Detect(TestReadings.Engine, c.Item1, c.Item2, c.Item3, from, 3), Fill(t.Greeting, c.Item2), Fill(t.Closing, c.Item2)))
            .ToList();

        var result = new FollowUpCenterPdfExporter().Export(new FollowUpCenterPdfRequest(
            from, from.AddMonths(3), 3, 3, letters, ["サンプル 三郎"], t.Disclaimer, _dir));

        // The page count passed to the reader is one dashboard page plus one page per letter.
        var text = ReadPdf(result.OutputPath, 1 + letters.Count);
        Assert.Contains("三郎", text);
        // Both birthdays (2 July and 20 August) fall between 14 June and 14 September.
        Assert.Contains(Kc("誕生日"), text);
        Assert.All(letters, l => Assert.Contains(Kc($"{l.CustomerName} 様"), text));
    }

    [Fact]
    public void PrepSheetHasAPagePerAppointment()
    {
        var day = new DateOnly(2026, 6, 15);
        // All bookings fall on the prep day at the given hour, in UTC+9.
        AppointmentDto Booking(string id, int hour) =>
            new(id, "サンプル 花子", new DateTimeOffset(2026, 6, 15, hour, 0, 0, TimeSpan.FromHours(9)), 5000, "仕事・転職", "予約", null);
        var session = new ReadingSessionDto("S1", "C001", new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.Zero), "STANDARD_COIN", "恋愛・結婚", "サンプル 花子", "", "", "本文", "{}");
        var matched = PrepSheetContentBuilder.Build(TestReadings.Engine, Booking("A1", 10), new("C001", "サンプル 花子"), day, session, "前回は転職の時期を気にしていました。");
        // The ambiguous entry has no customer, session or note, so the builder produces no reading
        // for it.
        var ambiguous = PrepSheetContentBuilder.Build(TestReadings.Engine, Booking("A2", 14), null, day, null, null, isAmbiguousMatch: true);

        // The ambiguous sheet is passed first, and the export expects one page per sheet.
        var result = new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(day, [ambiguous, matched], _dir));

        var text = ReadPdf(result.OutputPath, 2);
        Assert.Contains(Kc(matched.Reading!.Primary.Name), text);
        Assert.Contains("前回は転職の時期を気にしていました", text);
        // The ambiguous sheet prints a same-name warning.
        Assert.Contains("同姓同名", text);

        // The output folder here is the path of the existing PDF file, so export fails; it reports
        // the failure through an empty path and a message, not by throwing.
        var failed = new PrepSheetPdfExporter().Export(new PrepSheetPdfRequest(day, [matched], result.OutputPath));
        Assert.Equal("", failed.OutputPath);
        Assert.NotEmpty(failed.Message);
    }

    [Fact]
    public void TextReportAsPlainTextAndAsRtf()
    {
        var reading = TestReadings.Manual("777868");
        var text = new ZhouyiReadingTextGenerator().Generate(reading, reading.Subject.Theme);
        ReadingLineDto[] lines = [new("本卦", "卦名", "第11卦 地天泰", "")];
        // Appends braces and a backslash to the text so the RTF output has to escape them.
        TextReportExportRequest Request(TextReportFormat format) =>
            new("サンプル 花子", reading.Subject.Theme, "標準（三枚銅貨法）", text + "\n{注}\\", lines, _dir, format);

        var plain = new TextReportExporter().Export(Request(TextReportFormat.PlainText));
        var bytes = File.ReadAllBytes(plain.OutputPath);
        // BytesWritten equals the file length, including the three-byte UTF-8 BOM checked next.
        Assert.Equal((long)bytes.Length, plain.BytesWritten);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        var written = File.ReadAllText(plain.OutputPath);
        Assert.Contains(text.Split('\n').First(l => l.Length > 20).TrimEnd(), written);
        Assert.Contains("第11卦 地天泰", written);

        var rtf = new TextReportExporter().Export(Request(TextReportFormat.Rtf));
        Assert.EndsWith(".rtf", rtf.OutputPath);
        var raw = File.ReadAllBytes(rtf.OutputPath);
        Assert.All(raw, b => Assert.True(b < 0x80));
        var source = Encoding.ASCII.GetString(raw);
        Assert.StartsWith(@"{\rtf1\ansi", source);
        // \fcharset128 is the RTF charset code for a Japanese (Shift-JIS) font.
        Assert.Contains(@"\fcharset128", source);
        Assert.Contains(@"\u12469?\u12531?\u12503?\u12523?", source); // サンプル
        Assert.Contains(@"\{\u27880?\}\\", source); // {注}\
        // Removes the escaped pairs \\, \{ and \} first, then tracks brace depth; once the depth
        // goes below zero it stays negative. A final depth of 0 means every group is closed and
        // none closes early.
        Assert.Equal(0, Regex.Replace(source, @"\\[\\{}]", "").Aggregate(0, (depth, c) => depth < 0 ? depth : depth + (c == '{' ? 1 : c == '}' ? -1 : 0)));
        var decoded = Regex.Replace(source, @"\\u(-?\d+)\?", m => ((char)(short)int.Parse(m.Groups[1].Value)).ToString());
        Assert.Contains(text.Split('\n').First(l => l.Length > 20).TrimEnd(), decoded);
    }

    [Fact]
    public void IcsHoldsTheAppointmentsInsideTheWindowWithEscapedText()
    {
        var from = new DateOnly(2026, 6, 14);
        // DateTimeOffset(DateTime) takes the machine's local offset, so the window is checked in
        // local time.
        AppointmentDto At(string id, DateTime local, string? memo = null) =>
            new(id, "サンプル 花子", new DateTimeOffset(local), 5000, "仕事, 転職", "予約", memo);
        // The memo contains a semicolon, a backslash and a newline, which must be escaped. The 40
        // '易' characters make the description long enough to be folded.
        var memo = "持ち物; 前回のメモ\\写し\n" + new string('易', 40);
        AppointmentDto[] appointments =
        [
            At("before", from.AddDays(-1).ToDateTime(new TimeOnly(23, 30))),
            At("first", from.ToDateTime(new TimeOnly(0, 0)), memo),
            At("last", from.AddDays(6).ToDateTime(new TimeOnly(23, 59))),
            At("after", from.AddDays(7).ToDateTime(new TimeOnly(0, 0))),
        ];

        var result = new IcsExporter().Export(new IcsExportRequest(appointments, from, 7, _dir));

        Assert.Equal(2, result.EventCount);
        var raw = File.ReadAllText(result.OutputPath);
        // Once CRLF pairs are removed, no lone CR or LF may remain.
        Assert.DoesNotContain(Regex.Replace(raw, "\r\n", ""), c => c is '\r' or '\n');
        // Every physical line is at most 75 octets, which is the iCalendar folding limit, measured
        // in UTF-8 bytes.
        Assert.All(raw.Split("\r\n"), l => Assert.InRange(Encoding.UTF8.GetByteCount(l), 0, 75));
        // Unfolds lines by removing each CRLF that is followed by a space.
        var ics = raw.Replace("\r\n ", "");
        Assert.Equal(["UID:first@zhouyipro", "UID:last@zhouyipro"], ics.Split("\r\n").Where(l => l.StartsWith("UID:")));
        // The comma inside the category is escaped in SUMMARY.
        Assert.Contains(@"SUMMARY:サンプル 花子様 – 仕事\, 転職", ics);
        // DESCRIPTION starts with the status line; the memo's semicolon, backslash and newline
        // appear escaped.
        Assert.Contains(@"DESCRIPTION:状態：予約\n持ち物\; 前回のメモ\\写し\n易易", ics);
        // DTSTART is written in UTC with a trailing Z.
        Assert.Contains($"DTSTART:{appointments[1].ScheduledAt.UtcDateTime:yyyyMMdd'T'HHmmss'Z'}", ics);
        Assert.StartsWith("BEGIN:VCALENDAR\r\nVERSION:2.0\r\n", ics);
        Assert.EndsWith("END:VCALENDAR\r\n", ics);

        // Exporting into the path of an existing file fails and returns an empty path.
        Assert.Equal("", new IcsExporter().Export(new IcsExportRequest(appointments, from, 7, result.OutputPath)).OutputPath);
    }

    [Theory]
    [InlineData(SnsCardTemplateKind.Today, SnsCardSizeKind.Square, 1080)]
    [InlineData(SnsCardTemplateKind.WeekIntro, SnsCardSizeKind.Portrait, 1350)]
    [InlineData(SnsCardTemplateKind.TrigramKeyword, SnsCardSizeKind.Square, 1080)]
    public void SnsCardIsAPngOfItsSize(SnsCardTemplateKind template, SnsCardSizeKind size, int height)
    {
        var date = new DateOnly(2026, 6, 14);
        var request = new SnsCardExportRequest(template, date, size, SnsCardColorThemeKind.Navy, ZhouyiBranding.DefaultProfile, _dir);

        var result = new SnsCardImageExporter(TestReadings.Engine, _master).Export(request);

        // Width is 1080 for every size; Square cards are 1080 high and Portrait cards are 1350
        // high.
        Assert.Equal(SnsCardFileNaming.BuildFileName(template, date, size, SnsCardColorThemeKind.Navy), Path.GetFileName(result.OutputPath));
        using var png = SKBitmap.Decode(result.OutputPath);
        Assert.Equal((1080, height), (png.Width, png.Height));
        // The dimensions and file size in the result must match the decoded image and the file on
        // disk.
        Assert.Equal((1080, height, new FileInfo(result.OutputPath).Length), (result.Width, result.Height, result.FileSizeBytes));
    }

    [Fact]
    public void SnsWeekExportWritesACardForEachDayFromTheDate()
    {
        var date = new DateOnly(2026, 6, 17);
        var request = new SnsCardExportRequest(SnsCardTemplateKind.Today, date, SnsCardSizeKind.Portrait, SnsCardColorThemeKind.Kinari, ZhouyiBranding.DefaultProfile, _dir);

        // ExportWeek writes one card for each of the seven days starting at the request date.
        var results = new SnsCardImageExporter(TestReadings.Engine, _master).ExportWeek(request);

        Assert.Equal(Enumerable.Range(0, 7).Select(i => SnsCardFileNaming.BuildFileName(SnsCardTemplateKind.Today, date.AddDays(i), SnsCardSizeKind.Portrait, SnsCardColorThemeKind.Kinari)),
            results.Select(r => Path.GetFileName(r.OutputPath)));
        Assert.All(results, r => Assert.True(File.Exists(r.OutputPath)));
        // The folder holds exactly the seven PNG files, with nothing left over.
        Assert.Equal(7, Directory.GetFiles(_dir, "*.png").Length);
    }
}
