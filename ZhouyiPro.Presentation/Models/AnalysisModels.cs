/*
 * Immutable display rows for the analysis screens: theme compatibility scores with grades, scored
 * name pairs, labelled statistic bars with widths, and ruleset comparisons and choices.
 */
namespace ZhouyiPro.Presentation.Models;

public sealed record CompatibilityThemeRow(
    string Theme,
    int Score,
    string Grade,
    string Comment);

public sealed record GroupPairRow(
    string NameA,
    string NameB,
    int Score,
    string Label);

public sealed record StatBar(string Label, int Value, int BarWidth, bool Accent);

public sealed record RulesetAxisRow(
    string Axis,
    string StandardCoin,
    string Honzei,
    string Ryakuzei,
    string Simple,
    string Current);

public sealed record RulesetOptionItem(string RulesetId, string DisplayName, string Description);
