/*
 * Resolves report design themes by identifier, checking the two premium palettes first and handing
 * any unmatched identifier, including null, to the standard resolver.
 */
using FortuneKit.Pdf;

namespace ZhouyiPro.Pdf;

/// <summary>
/// QUEST 以外で選べるプレミアム限定の意匠。
/// </summary>
public static class ZhouyiPremiumDesignThemes
{
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// 意匠を id で解決する。プレミアム意匠に一致しなければ
    /// <see cref="ReportDesignThemes.Resolve"/> に委ねる。
    /// </summary>
    public static ReportDesignTheme? Resolve(string? id)
    {
        // Matching ignores case, so "KINARI-KON" finds KinariKon, and a null id equals no theme Id
        // and falls through. PremiumOnly holds EkiSumi and KinariKon because static initializers
        // run in textual order; moving the list above them would store nulls.
        var theme = PremiumOnly.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        if (theme is not null)
        {
            return theme;
        }

        // Premium themes are searched first, so a standard theme with the same id as a premium one
        // is never reached here. The standard resolver's result, null included, is returned
        // unchanged.
        return ReportDesignThemes.Resolve(id);
    }

    /// <summary>易墨（eki-sumi）。墨 #1C1C1A を地色とする簡素な意匠。</summary>
    public static ReportDesignTheme EkiSumi { get; }
        = new("eki-sumi", "易墨（墨×白・簡素な意匠・プレミアム限定）",
            new PdfPalette(
                Navy: "#1C1C1A",        // 墨
                Gold: "#8C8C7E",        // 淡墨
                Surface: "#33342C",     // 薄墨
                Line: "#D8D6C8",        // 淡い加賀白
                Washi: "#F1EFE4",       // 絹白
                Ink: "#14140F",         // 濃墨
                SubInk: "#4B4A3E"),
            "", "#F7F5EA", IsPremiumOnly: true);

    /// <summary>生成り紺（kinari-kon）。紺 #1D2F4E を一次色・金を添えとし、紙は生成り #FBF6EA。</summary>
    public static ReportDesignTheme KinariKon { get; }
        = new("kinari-kon", "生成り紺（生成り×紺・プレミアム限定）",
            new PdfPalette(
                Navy: "#1D2F4E",        // 紺（一次色）
                Gold: "#8E7A46",        // 金（添え）
                Surface: "#2C4468",     // 中紺
                Line: "#DCD3BE",        // 生壁
                Washi: "#F7F1E1",       // 生成り絹
                Ink: "#1B2333",         // 紺墨
                SubInk: "#55606E"),
            "", "#FBF6EA", IsPremiumOnly: true);

    /// <summary>プレミアム意匠のカタログ。</summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } =
        [EkiSumi, KinariKon];
}
