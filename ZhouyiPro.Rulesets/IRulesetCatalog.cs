/*
 * Two contracts: one for looking up ruleset profiles, and one for saving and loading the
 * user-defined profile. The catalog depends only on the store interface, so any implementation can
 * back it.
 */
using System.Collections.Generic;

namespace ZhouyiPro.Rulesets;

public interface IRulesetCatalog
{
    IReadOnlyList<ZhouyiRulesetProfile> GetAll();
    /// <summary>
    /// Throws when the ID is absent instead of returning null.
    /// </summary>
    ZhouyiRulesetProfile GetRequired(string rulesetId);
    /// <summary>
    /// Call after saving so the saved user profile replaces the default entry.
    /// </summary>
    void Refresh();
}

/// <summary>
/// ユーザー定義流派の保存/読み込みを抽象化するインターフェース。
/// 既定実装は <see cref="JsonUserRulesetStore"/>。
/// </summary>
public interface IUserRulesetStore
{
    /// <summary>保存されたユーザー定義流派を読み込む。未保存または読み込みに失敗した場合はnull。</summary>
    ZhouyiRulesetProfile? Load();

    /// <summary>ユーザー定義流派を保存する（IDは常に USER_DEFINED に正規化する）。</summary>
    void Save(ZhouyiRulesetProfile profile);
}
