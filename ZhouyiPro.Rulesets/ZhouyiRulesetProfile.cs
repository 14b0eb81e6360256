/*
 * Holds the ruleset ID constants, the enum that limits which derived hexagrams are shown, and the
 * immutable record that bundles one ruleset's settings. The catalog matches profiles by these ID
 * strings, and the JSON store saves the record's properties with enums written by name.
 */
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Rulesets;

/// <summary>
/// The catalog compares these values by exact, case-sensitive equality.
/// </summary>
public static class ZhouyiRulesetIds
{
    public const string StandardCoin = "STANDARD_COIN";
    public const string Honzei = "HONZEI";
    public const string Ryakuzei = "RYAKUZEI";
    public const string Simple = "SIMPLE";
    /// <summary>
    /// Both the store and the catalog's slot replacement depend on this value.
    /// </summary>
    public const string UserDefined = "USER_DEFINED";
}

/// <summary>
/// 導出卦（本卦/之卦/互卦/錯卦/綜卦）の表示範囲を流派で絞るための設定。
/// </summary>
public enum DerivedHexagramDisplayMode
{
    /// <summary>五卦一望（本卦/之卦/互卦/錯卦/綜卦）をすべて表示する。</summary>
    AllFive,

    /// <summary>本卦と之卦のみ表示する（互卦・錯卦・綜卦は表示しない）。</summary>
    PrimaryAndTransformedOnly,
}

/// <summary>
/// 流派（Ruleset）。立筮法・変爻解釈規則・特殊解釈（用九用六）・導出卦の表示設定を、
/// 流派ごとに1つのまとまった設定名としてラベル化したもの。
/// </summary>
public sealed record ZhouyiRulesetProfile(
    string RulesetId,
    string Version,
    string DisplayName,
    CastMethod DefaultCastMethod,
    ChangingLineRuleSet ChangingLineRuleSet,
    bool UseQianKunSpecialLines,
    DerivedHexagramDisplayMode DisplayMode,
    string Description);
