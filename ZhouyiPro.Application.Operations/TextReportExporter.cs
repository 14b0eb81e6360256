/*
 * Writes a reading as a file for word processors and editors: the heading lines (customer, theme,
 * ruleset, date), the summary rows, the reading text with its 【…】 sections and the disclaimer.
 * PlainText gives a UTF-8 .txt (with a BOM, which Windows editors look for); Rtf gives an .rtf in
 * which every non-ASCII character is written as \uN? and the font table names a Japanese font
 * (charset 128), so the file itself is plain ASCII.
 */
using System.Text;
using FortuneKit.Pdf;

namespace ZhouyiPro.Application.Operations;

/// <summary>鑑定文をテキスト（.txt）または RTF（.rtf）へ書き出す。</summary>
public sealed class TextReportExporter : ITextReportExporter
{
    public TextReportExportResult Export(TextReportExportRequest request)
    {
        try
        {
            Directory.CreateDirectory(request.OutputDirectory);
            var rtf = request.Format == TextReportFormat.Rtf;
            var path = Path.Combine(request.OutputDirectory, PdfReportComponents.MakeSafeFileName(
                $"{request.CustomerName}_{DateTime.Now:yyyyMMdd_HHmmss}_鑑定文.{(rtf ? "rtf" : "txt")}"));
            var lines = Lines(request);
            if (rtf)
            {
                File.WriteAllText(path, Rtf(lines), Encoding.ASCII);
            }
            else
            {
                File.WriteAllText(path, string.Join("\r\n", lines.Select(l => l.Text)) + "\r\n", new UTF8Encoding(true));
            }

            var size = new FileInfo(path).Length;
            return new TextReportExportResult(path, size, $"鑑定文を{(rtf ? "RTF" : "テキスト")}で書き出しました（{size:N0}バイト）。");
        }
        catch (Exception ex)
        {
            return new TextReportExportResult("", 0, $"鑑定文を書き出せませんでした：{ex.Message}");
        }
    }

    /// <summary>The report line by line; Strong marks the title and the section headings.</summary>
    private static List<(string Text, bool Strong)> Lines(TextReportExportRequest request)
    {
        var profile = request.Profile ?? ZhouyiBranding.DefaultProfile;
        var lines = new List<(string, bool)>
        {
            ("周易鑑定書", true),
            ($"お名前：{request.CustomerName} 様", false),
            ($"鑑定テーマ：{request.Theme}", false),
            ($"採用流派：{request.RuleSetName}", false),
            ($"作成日：{DateTime.Now:yyyy年M月d日}　鑑定者：{profile.StoreName}", false),
            ("", false),
        };
        if (request.Lines.Count > 0)
        {
            lines.Add(("【鑑定の要点】", true));
            lines.AddRange(request.Lines.Select(l =>
                ($"{l.Group}・{l.Label}：{l.Value}{(string.IsNullOrWhiteSpace(l.Note) ? "" : $"（{l.Note}）")}", false)));
            lines.Add(("", false));
        }

        foreach (var line in request.Text.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            lines.Add((line.TrimEnd(), trimmed.StartsWith('【') && trimmed.EndsWith('】')));
        }

        lines.Add(("", false));
        lines.Add(("【免責事項】", true));
        lines.Add((profile.Disclaimer, false));
        return lines;
    }

    private static string Rtf(List<(string Text, bool Strong)> lines)
    {
        var rtf = new StringBuilder(@"{\rtf1\ansi\ansicpg932\deff0\uc1{\fonttbl{\f0\fnil\fcharset128 MS Mincho;}}\f0\fs22 ");
        foreach (var (text, strong) in lines)
        {
            rtf.Append(strong ? @"{\b " : "{");
            foreach (var c in text)
            {
                rtf.Append(c switch
                {
                    '\\' or '{' or '}' => "\\" + c,
                    '\t' => @"\tab ",
                    < (char)0x80 => c.ToString(),
                    _ => $@"\u{(short)c}?",
                });
            }

            rtf.Append("}\\par\r\n");
        }

        return rtf.Append('}').ToString();
    }
}
