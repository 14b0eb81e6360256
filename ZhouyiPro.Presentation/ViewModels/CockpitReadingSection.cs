namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// 鑑定コクピットのセクションに乗る折りたたみ本文の 1 組(見出し + 本文)。
/// </summary>
public sealed record CockpitReadingSection(string Heading, string Body);
