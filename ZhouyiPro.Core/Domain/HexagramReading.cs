/*
 * Bundles a cast with its figures, changing lines, focus rule and warnings, and derives flags from
 * them.
 */
namespace ZhouyiPro.Core.Domain;

public sealed record HexagramReading(
    ReadingSubject Subject,
    CastResult Cast,
    Hexagram Primary,
    Hexagram Transformed,
    Hexagram Mutual,
    Hexagram Opposite,
    Hexagram Inverted,
    IReadOnlyList<int> ChangingLinePositions,
    ChangingLineRuleSet InterpretationRuleSet,
    FocusRule FocusRule,
    IReadOnlyList<int> FocusTargets,
    string MasterVersion,
    IReadOnlyList<string> Warnings)
{
    public bool HasNoChangingLine => ChangingLinePositions.Count == 0;

    /// <summary>
    /// Depends only on FocusRule, not on ChangingLinePositions.
    /// </summary>
    public bool IsQianKunAllChanging => FocusRule is FocusRule.QianUseNine or FocusRule.KunUseSix;

    /// <summary>
    /// Recomputed from Cast on every access.
    /// </summary>
    public string CastSignatureValue => CastSignature.From(Cast).Value;
}
