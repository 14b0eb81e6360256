namespace FortuneKit.Application.Operations;

/// <summary>
/// 鑑定士（店舗）のプロフィール。鑑定書・カード・文面の署名と免責事項に使う。JSON で保存する。
/// </summary>
public sealed record PractitionerProfile(
    string StoreName,
    string Tagline,
    string UrlSlug,
    string AccentColor,
    string BrandInitial,
    string Disclaimer);
