/*
 * Defines the enums for casting method, changing-line rule, reading focus and line value, plus
 * extension methods that classify a line value, turn it into yin/yang digits and give Japanese
 * display labels. A LineValue of 6 to 9 is the shared unit: IsYang and IsChanging classify it,
 * ToLineChar gives its '1'/'0' digit in the primary hexagram, and ToTransformedLineChar gives the
 * digit after change. Building both strings line by line therefore yields the primary and
 * transformed hexagrams.
 */
namespace ZhouyiPro.Core.Domain;

/// <summary>
/// 周易の読み方の選択。
/// 本筮法、中筮法、略筮法、サイコロの派生系、三枚銅貨法を統一して扱うための列挙。
/// </summary>
public enum CastMethod
{
    Coin = 0,
    Honzei = 1,
    Chuzei = 2,
    Ryakuzei = 3,
    Dice = 4,
    Manual = 5
}

/// <summary>
/// 変爻をどのように扱うかを決める規則。
/// 朱熹流では、変爻があるとき変爻を読む。
/// その他の派生を使えるよう列挙しておく。
/// </summary>
public enum ChangingLineRuleSet
{
    ZhuXi = 0,
    AllChangingLines = 1,
    TransformedPrimary = 2
}

/// <summary>
/// 読み取りポイントを決めるための指示。
/// </summary>
public enum FocusRule
{
    PrimaryHexagramStatement = 0,
    TransformedHexagramStatement = 1,
    ChangingLines = 2,
    UnchangedLines = 3,
    QianUseNine = 4,
    KunUseSix = 5
}

/// <summary>
/// 六爻の値。
/// 6 = 老陰（変）、7 = 少陽（静）、8 = 少陰（静）、9 = 老陽（変）。
/// 三枚銅貨法や蓍筮の各段階を、この値に集約する。
/// </summary>
public enum LineValue
{
    /// <summary>
    /// The numeric values are the 6–9 totals themselves, so the odd values 7 and 9 are yang, and
    /// the extremes 6 and 9 are changing.
    /// </summary>
    OldYin = 6,
    YoungYang = 7,
    YoungYin = 8,
    OldYang = 9
}

public static class ZhouyiCodes
{
    public static bool IsYang(this LineValue value)
    {
        return value == LineValue.YoungYang || value == LineValue.OldYang;
    }

    public static bool IsChanging(this LineValue value)
    {
        return value == LineValue.OldYin || value == LineValue.OldYang;
    }

    /// <summary>
    /// A value that is not yang, including an undefined cast, gives '0' because IsYang returns
    /// false for it.
    /// </summary>
    public static char ToLineChar(this LineValue value)
    {
        return value.IsYang() ? '1' : '0';
    }

    /// <summary>
    /// Only old lines flip: 9 (yang) becomes '0' and 6 (yin) becomes '1', while 7 and 8 keep their
    /// ToLineChar digit. An undefined value throws instead of producing a digit.
    /// </summary>
    public static char ToTransformedLineChar(this LineValue value)
    {
        return value switch
        {
            LineValue.OldYang => '0',
            LineValue.OldYin => '1',
            LineValue.YoungYang => '1',
            LineValue.YoungYin => '0',
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
    }

    /// <summary>
    /// Unlike ToTransformedLineChar, these labels return "？" for an undefined value instead of
    /// throwing.
    /// </summary>
    public static string Label(this LineValue value)
    {
        return value switch
        {
            LineValue.OldYin => "老陰",
            LineValue.YoungYang => "少陽",
            LineValue.YoungYin => "少陰",
            LineValue.OldYang => "老陽",
            _ => "？"
        };
    }

    public static string Label(this CastMethod method)
    {
        return method switch
        {
            CastMethod.Coin => "三枚銅貨法",
            CastMethod.Honzei => "本筮法",
            CastMethod.Chuzei => "中筮法",
            CastMethod.Ryakuzei => "略筮法",
            CastMethod.Dice => "サイコロ",
            CastMethod.Manual => "手動入力",
            _ => "？"
        };
    }

    public static string Label(this ChangingLineRuleSet ruleSet)
    {
        return ruleSet switch
        {
            ChangingLineRuleSet.ZhuXi => "朱熹式",
            ChangingLineRuleSet.AllChangingLines => "全変爻を読む",
            ChangingLineRuleSet.TransformedPrimary => "之卦の卦辞を主とする",
            _ => "？"
        };
    }
}
