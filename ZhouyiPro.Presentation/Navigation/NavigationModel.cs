namespace ZhouyiPro.Presentation.Navigation;

using System.Collections.Generic;

/// <summary>AppShell の 1 ナビ項目。</summary>
public sealed record NavItem(AppScreen Screen, string Label, string Glyph = "");

/// <summary>
/// 現行 edition に対する AppScreen 許可ポリシー。本製品は Premium のみ全画面可、
/// 他エディションは Premium 限定画面を弾く。
/// </summary>
public static class AppScreenPolicy
{
    /// <summary>Premium 限定画面。</summary>
    public static readonly IReadOnlySet<AppScreen> PremiumOnlyScreens = new HashSet<AppScreen>
    {
        AppScreen.ReportStudio,
        AppScreen.LibraryViewer,
        AppScreen.DailyHexagram,
        AppScreen.LiveCockpit,
        AppScreen.MailReadingPack,
        AppScreen.PresentationMode,
    };

    /// <summary>現行 edition でその画面を開けるか。本製品は Premium 固定。</summary>
    public static bool IsAllowed(AppScreen screen) => AppEdition.IsPremium || !PremiumOnlyScreens.Contains(screen);
}
