/*
 * Holds the template, size and theme choices for a card image, along with the export request and
 * result records. It also has a builder that turns template, date, size and theme into a PNG file
 * name with no side effects. Each choice is mapped to a slug, and every switch has a default arm,
 * so any input still yields a name.
 */
using FortuneKit.Application.Operations;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// SNS投稿画像（card）出力テンプレート種別。
/// </summary>
public enum SnsCardTemplateKind
{
    /// <summary>今日の卦。</summary>
    Today,

    /// <summary>一週間の予告。</summary>
    WeekIntro,

    /// <summary>五行カード。</summary>
    TrigramKeyword,

    /// <summary>自然暦で読む今日。</summary>
    Advanced,
}

/// <summary>SNS投稿画像の出力サイズ種別。</summary>
public enum SnsCardSizeKind
{
    /// <summary>1080×1080。</summary>
    Square,

    /// <summary>1080×1350。</summary>
    Portrait,
}

/// <summary>SNS投稿画像の配色テーマ種別。</summary>
public enum SnsCardColorThemeKind
{
    /// <summary>白基調。</summary>
    White,

    /// <summary>濃紺基調。</summary>
    Navy,

    /// <summary>生成り基調。</summary>
    Kinari,
}

/// <summary>
/// SNS投稿画像の出力要求（純粋モデル・UI/PDFレンダリング非依存）。
/// </summary>
public sealed record SnsCardExportRequest(
    SnsCardTemplateKind Template,
    DateOnly Date,
    SnsCardSizeKind Size,
    SnsCardColorThemeKind ColorTheme,
    PractitionerProfile Profile,
    string OutputDirectory);

/// <summary>
/// SNS投稿画像の出力結果（純粋モデル）。
/// </summary>
public sealed record SnsCardExportResult(
    string OutputPath,
    int Width,
    int Height,
    long FileSizeBytes,
    string Message);

/// <summary>
/// SNS投稿画像の出力ファイル名生成（純粋・決定論）。
/// 命名規約は <c>sns_{templateSlug}_{yyyyMMdd}_{sizeSlug}_{themeSlug}.png</c>。
/// テンプレート slug: <c>today-hexagram</c> / <c>week-intro</c> / <c>trigram-keyword</c> / <c>advanced</c>。
/// サイズ slug: <c>square</c> / <c>portrait</c>。
/// テーマ slug: <c>white</c> / <c>navy</c> / <c>kinari</c>。
/// </summary>
public static class SnsCardFileNaming
{
    /// <summary>指定の出力ファイル名を返す（拡張子 <c>.png</c> 固定）。</summary>
    /// <example>
    /// <c>BuildFileName(TrigramKeyword, 2026-09-27, Square, Kinari)</c>
    /// → <c>sns_trigram-keyword_20260927_square_kinari.png</c>
    /// </example>
    public static string BuildFileName(SnsCardTemplateKind template, DateOnly date, SnsCardSizeKind size, SnsCardColorThemeKind colorTheme)
    {
        // Today and any undefined value fall to the default arm.
        var templateSlug = template switch
        {
            SnsCardTemplateKind.WeekIntro => "week-intro",
            SnsCardTemplateKind.TrigramKeyword => "trigram-keyword",
            SnsCardTemplateKind.Advanced => "advanced",
            _ => "today-hexagram",
        };

        // Every value except Portrait, including an undefined enum value, gives "square".
        var sizeSlug = size == SnsCardSizeKind.Portrait ? "portrait" : "square";

        // White and any undefined value give "white".
        var themeSlug = colorTheme switch
        {
            SnsCardColorThemeKind.Navy => "navy",
            SnsCardColorThemeKind.Kinari => "kinari",
            _ => "white",
        };

        // The date is written as eight digits, year then zero-padded month and day. For example,
        // Today, Portrait and Navy give sns_today-hexagram_{yyyyMMdd}_portrait_navy.png.
        return $"sns_{templateSlug}_{date:yyyyMMdd}_{sizeSlug}_{themeSlug}.png";
    }
}
