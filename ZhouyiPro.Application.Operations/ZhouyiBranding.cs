using FortuneKit.Application.Operations;

namespace ZhouyiPro.Application.Operations;

/// <summary>
/// zhouyi-pro 専用のブランディング定数。
/// </summary>
public static class ZhouyiBranding
{
    /// <summary>既定の鑑定士プロフィール。</summary>
    public static PractitionerProfile DefaultProfile { get; } = new(
        StoreName: "易占プロ鑑定",
        Tagline: "周易（六十四卦）に基づく日常の占い",
        UrlSlug: "",
        AccentColor: "#2F3B2E",
        BrandInitial: "易",
        Disclaimer: "本鑑定は周易（六十四卦）に基づく傾向の整理です。医療・法律・投資など専門的な判断の代替ではありません。");
}
