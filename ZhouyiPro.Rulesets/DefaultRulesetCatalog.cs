/*
 * Builds an in-memory list of five fixed ruleset profiles and, when a user store is supplied,
 * swaps the user-defined entry for the saved one. The constructor calls Refresh, so the list is
 * filled before any lookup. GetAll and GetRequired only read the current list. Calling Refresh
 * again rebuilds the list from scratch and re-reads the store, which is how a newly saved user
 * profile becomes visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Rulesets;

public sealed class DefaultRulesetCatalog : IRulesetCatalog
{
    /// <summary>
    /// Stamped on every built-in profile. A profile loaded from the store keeps whatever Version it
    /// was saved with, because only the ID and display name are overwritten on load.
    /// </summary>
    public const string Version = "zhouyi_ruleset_v1";

    /// <summary>
    /// May be null, in which case Refresh skips loading and the user-defined entry stays at its
    /// built-in default.
    /// </summary>
    private readonly IUserRulesetStore? _userStore;
    /// <summary>
    /// Refresh assigns a new list each time, so a reference obtained earlier from GetAll keeps
    /// pointing at the old list.
    /// </summary>
    private List<ZhouyiRulesetProfile> _profiles = [];

    public DefaultRulesetCatalog(IUserRulesetStore? userStore = null)
    {
        _userStore = userStore;
        Refresh();
    }

    /// <summary>
    /// Returns the list itself, not a copy.
    /// </summary>
    public IReadOnlyList<ZhouyiRulesetProfile> GetAll() => _profiles;

    public ZhouyiRulesetProfile GetRequired(string rulesetId)
    {
        // Uses exact, case-sensitive string equality. For example, "standard_coin" does not match
        // "STANDARD_COIN" and ends in the exception below.
        var profile = _profiles.FirstOrDefault(p => p.RulesetId == rulesetId);
        if (profile is null)
        {
            // The message lists every ID currently in the list, so a misspelled or stale ID can be
            // compared against the valid ones.
            throw new InvalidOperationException(
                $"指定された流派IDが見つかりません: '{rulesetId}'。" +
                $"利用可能なID: {string.Join(", ", _profiles.Select(p => p.RulesetId))}");
        }
        return profile;
    }

    public void Refresh()
    {
        _profiles =
        [
            new ZhouyiRulesetProfile(
                RulesetId: ZhouyiRulesetIds.StandardCoin,
                Version: Version,
                DisplayName: "標準（三枚銅貨法）",
                DefaultCastMethod: CastMethod.Coin,
                ChangingLineRuleSet: ChangingLineRuleSet.ZhuXi,
                UseQianKunSpecialLines: true,
                DisplayMode: DerivedHexagramDisplayMode.AllFive,
                Description:
                    "既定の流派。三枚銅貨法（表=陽=3点/裏=陰=2点）で立筮し、" +
                    "朱熹式（『易学啓蒙』考変占第四）で変爻を解釈する。" +
                    "乾坤全変時は用九・用六を採用し、五卦一望（本卦/之卦/互卦/錯卦/綜卦）を表示する。"),
            new ZhouyiRulesetProfile(
                RulesetId: ZhouyiRulesetIds.Honzei,
                Version: Version,
                DisplayName: "本筮法（十八変筮）",
                DefaultCastMethod: CastMethod.Honzei,
                ChangingLineRuleSet: ChangingLineRuleSet.ZhuXi,
                UseQianKunSpecialLines: true,
                DisplayMode: DerivedHexagramDisplayMode.AllFive,
                Description:
                    "筮竹50本を用いる正統儀法・本筮法（十八変筮）を既定の立筮法にした流派。" +
                    "変爻解釈規則・用九用六・五卦一望の設定は標準と同じ。"),
            new ZhouyiRulesetProfile(
                RulesetId: ZhouyiRulesetIds.Ryakuzei,
                Version: Version,
                DisplayName: "略筮法（三変筮）",
                DefaultCastMethod: CastMethod.Ryakuzei,
                ChangingLineRuleSet: ChangingLineRuleSet.ZhuXi,
                UseQianKunSpecialLines: true,
                DisplayMode: DerivedHexagramDisplayMode.AllFive,
                Description:
                    "日本の実務で最も普及した略式・略筮法（三変筮、変爻は常に1つ）を既定の立筮法にした流派。" +
                    "変爻解釈規則・用九用六・五卦一望の設定は標準と同じ。"),
            new ZhouyiRulesetProfile(
                RulesetId: ZhouyiRulesetIds.Simple,
                Version: Version,
                DisplayName: "簡易（本卦・之卦のみ）",
                DefaultCastMethod: CastMethod.Coin,
                ChangingLineRuleSet: ChangingLineRuleSet.AllChangingLines,
                UseQianKunSpecialLines: true,
                DisplayMode: DerivedHexagramDisplayMode.PrimaryAndTransformedOnly,
                Description:
                    "五卦一望を出さず本卦・之卦のみの簡易表示にし、" +
                    "変爻解釈規則は全変爻を読む方式にした流派。立筮法は標準と同じ三枚銅貨法。"),
            new ZhouyiRulesetProfile(
                RulesetId: ZhouyiRulesetIds.UserDefined,
                Version: Version,
                DisplayName: "ユーザー定義",
                DefaultCastMethod: CastMethod.Coin,
                ChangingLineRuleSet: ChangingLineRuleSet.ZhuXi,
                UseQianKunSpecialLines: true,
                DisplayMode: DerivedHexagramDisplayMode.AllFive,
                Description:
                    "各軸（立筮法・変爻解釈規則・用九用六の採否・導出卦の表示範囲）を自分で組み合わせる流派。" +
                    "「流派・マスタ」画面で編集して保存できます。既定は標準と同じ組合せ。"),
        ];

        // A null result, whether nothing was saved or the file could not be read, leaves the
        // built-in user-defined default in place.
        var user = _userStore?.Load();
        if (user is not null)
        {
            // The list built above always contains the UserDefined entry, so the index is found.
            // The replacement keeps the position, giving the order standard coin, honzei,
            // ryakuzei, simple, user-defined.
            var index = _profiles.FindIndex(p => p.RulesetId == ZhouyiRulesetIds.UserDefined);
            _profiles[index] = user;
        }
    }
}
