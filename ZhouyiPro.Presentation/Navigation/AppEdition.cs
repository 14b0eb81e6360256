/*
 * Exposes one fixed edition value and flags that test it; the screen policy uses IsPremium to
 * decide whether Premium-only screens may open.
 */
namespace ZhouyiPro.Presentation.Navigation;

using FortuneKit.Licensing;

/// <summary>
/// Runtime edition ゲート. 本製品は <see cref="FortuneEditionKind.Premium"/>
/// 固定 — この値が <see cref="ZhouyiPro.Presentation.Navigation.AppScreenPolicy"/> /
/// ナビ可視性を駆動する。当面コードに固定で焼き込む。
/// </summary>
public static class AppEdition
{
    /// <summary>
    /// Getter-only with an initializer, so it never changes at runtime.
    /// </summary>
    public static FortuneEditionKind Kind { get; } = FortuneEditionKind.Premium;

    // 各判定は Kind へ委譲する。
    public static bool IsPro => Kind == FortuneEditionKind.Pro;
    /// <summary>
    /// With Kind fixed at Premium, this flag, IsLearning, IsTrial and IsPro are always false.
    /// </summary>
    public static bool IsStandard => Kind == FortuneEditionKind.Standard;
    public static bool IsLearning => Kind == FortuneEditionKind.Learning;
    public static bool IsTrial => Kind == FortuneEditionKind.Trial;
    public static bool IsPremium => Kind == FortuneEditionKind.Premium;

    /// <summary>Pro 相当 (Pro か Premium)。実質デフォルトは常時 Premium。</summary>
    public static bool IsProLevel => IsPro || IsPremium;
}
