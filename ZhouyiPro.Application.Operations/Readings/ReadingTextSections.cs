/*
 * Cuts a reading text into its sections with the same parser the PDF reports use: a line that is
 * wholly 【…】 starts a section whose heading is the text inside the brackets, and the lines up to
 * the next such line are its content. Text before the first heading belongs to no section and is
 * left out.
 */
using FortuneKit.Pdf;

namespace ZhouyiPro.Application.Readings;

/// <summary>鑑定文を【見出し】ごとの節に分ける。</summary>
public static class ReadingTextSections
{
    public static IReadOnlyList<(string Heading, string Content)> Split(string? text)
        => PdfReportComponents.SplitReadingTextOrdered(text ?? "")
            .Where(s => s.Heading.Length > 0)
            .Select(s => (s.Heading, Content: s.Body))
            .ToList();
}
