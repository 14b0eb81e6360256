/*
 * Report design: the palette every PDF page reads, the design themes (palette and paper colour)
 * with the standard catalogue, and the context one export hands to every page builder (profile,
 * trial flag and texts, font family, theme).
 */
using FortuneKit.Application.Operations;

namespace FortuneKit.Pdf;

/// <summary>
/// 鑑定書の配色（"#RRGGBB"）。Navy＝一次色、Gold＝添え色、Surface＝一次色の中間調、Line＝罫線、
/// Washi＝淡い地（囲み・縞）、Ink＝本文、SubInk＝補足の文字、Enji＝注意（免責・変化）。
/// </summary>
public sealed record PdfPalette(
    string Navy,
    string Gold,
    string Surface,
    string Line,
    string Washi,
    string Ink,
    string SubInk,
    string Enji = "#8E2F2F");

/// <summary>鑑定書の意匠（配色と紙色）。IsPremiumOnly の意匠はプレミアム版だけで選べる。</summary>
public sealed record ReportDesignTheme(
    string Id,
    string DisplayName,
    PdfPalette Palette,
    string Description,
    string PaperColor,
    bool IsPremiumOnly = false);

/// <summary>標準の意匠。</summary>
public static class ReportDesignThemes
{
    /// <summary>既定の意匠（紺×白）。</summary>
    public static ReportDesignTheme Standard { get; } = new(
        "standard", "標準（紺×白）",
        new PdfPalette("#1F3656", "#A4823F", "#34507A", "#D5D9E0", "#F2F4F7", "#1E2229", "#59606B"),
        "白い紙に紺の見出しと罫線。", "#FFFFFF");

    /// <summary>標準の意匠の一覧（先頭が既定）。</summary>
    public static IReadOnlyList<ReportDesignTheme> All { get; } = [Standard];

    /// <summary>id（大文字小文字を区別しない）で意匠を探す。見つからなければ null（既定の意匠で組む）。</summary>
    public static ReportDesignTheme? Resolve(string? id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// 一回の出力で全ページが共有する文脈。体験版では TrialHeaderText をヘッダーの頭に付け、
/// TrialWatermarkText を全ページに透かしとして重ねる。
/// </summary>
public sealed record PdfReportContext(
    PractitionerProfile Profile,
    bool IsTrial,
    string FontName,
    ReportDesignTheme? Theme,
    string TrialWatermarkText,
    string TrialHeaderText)
{
    /// <summary>意匠の配色（意匠がなければ既定の配色）。</summary>
    public PdfPalette Palette => (Theme ?? ReportDesignThemes.Standard).Palette;

    /// <summary>紙の色。</summary>
    public string PaperColor => (Theme ?? ReportDesignThemes.Standard).PaperColor;

    /// <summary>プレミアム意匠では本文ページの表も縞にする。</summary>
    public bool PremiumInnerPages => Theme?.IsPremiumOnly == true;
}
