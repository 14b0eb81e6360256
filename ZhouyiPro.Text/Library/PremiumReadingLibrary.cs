/*
 * Joins the entries of ten libraries into one list, built once on the first AllEntries call.
 * Enabled is a separate settable flag.
 */

namespace ZhouyiPro.Text.Library;

/// <summary>
/// 各ライブラリの深読みエントリを集約するライブラリ。
/// </summary>
public static class PremiumReadingLibrary
{
    /// <summary>有効化スイッチ。</summary>
    public static bool Enabled { get; set; }

    /// <summary>全エントリ（初回参照時に遅延構築）。</summary>
    public static IEnumerable<PremiumReadingEntry> AllEntries() => AllEntriesLazy.Value;

    /// <summary>
    /// In Lazy's default mode, BuildAllEntries runs at most once, even when threads race on first
    /// access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PremiumReadingEntry>> AllEntriesLazy = new(BuildAllEntries);

    // 初回参照時に各ライブラリのエントリを連結する。
    private static IReadOnlyList<PremiumReadingEntry> BuildAllEntries()
    {
        // The order of these AddRange calls sets the order of AllEntries. Duplicates are kept.
        var all = new List<PremiumReadingEntry>();
        all.AddRange(HexagramDomainLibrary.Entries);
        all.AddRange(ShousokuLibrary.Entries);
        all.AddRange(HenkouCountLibrary.Entries);
        all.AddRange(TrigramPairLibrary.Entries);
        all.AddRange(LinePositionLibrary.Entries);
        all.AddRange(DerivedReadingLibrary.Entries);
        all.AddRange(CompatLibrary.Entries);
        all.AddRange(RisshiGuideLibrary.Entries);
        all.AddRange(NenUnKatsuyouLibrary.Entries);
        all.AddRange(HexagramKeywordLibrary.Entries);
        return all;
    }
}
