/*
 * Builds the library browser state from the entries that PremiumReadingLibrary returns. The
 * constructor loads every entry once, counts characters and builds the category list with a
 * leading "all" item. RefreshEntries then applies three filters in order: category, related-only
 * and keyword. It rewrites Entries, HitCount and SelectedEntry. A change to the category, search
 * text or related-only flag triggers a refresh. SetReading rebuilds the related set from lookups
 * keyed on the current reading before it refreshes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// ライブラリブラウザの状態。
///
/// 全本文は生成時に 1 回だけ解決する。カテゴリは既定の並び順で、先頭に「すべて」を置く。
/// 一覧はカテゴリ × 「見ているお告げに関わる本だけ」 × 検索語で絞り込む。
/// </summary>
public sealed partial class LibraryViewerViewModel : ObservableObject
{
    /// <summary>「すべて」の表示名の代替キー(実カテゴリ名は日本語語りなので衝突しない)。</summary>
    public const string AllCategoryKey = "__ALL__";

    private readonly IHexagramMasterProvider _master;
    /// <summary>
    /// Empty when AppEdition.IsPremium is false, so the counts are zero and the list has only the
    /// "all" item.
    /// </summary>
    private readonly IReadOnlyList<PremiumReadingEntry> _allEntries;
    /// <summary>現在のお告げから解決した関連本。</summary>
    private HashSet<PremiumReadingEntry>? _relatedEntries;

    /// <summary>ライブラリ件数(表示専用・ヘッダの「収録：全N本」に使う。問い合わせ非依存)。</summary>
    public int TotalCount { get; }

    /// <summary>ライブラリ全本文の文字数。</summary>
    public int TotalCharCount { get; }
    /// <summary>ヘッダの規模行。</summary>
    public string HeaderStats { get; }

    /// <summary>先頭の「すべて」を足した件数付きカテゴリ一覧(生成済み・初期化後は不変)。</summary>
    public IReadOnlyList<LibraryCategoryItem> Categories { get; }

    [ObservableProperty]
    private LibraryCategoryItem? _selectedCategory;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private PremiumReadingEntry? _selectedEntry;

    /// <summary>問い合わせ(お告げ)があるか。</summary>
    [ObservableProperty]
    private bool _hasReading;

    [ObservableProperty]
    private bool _relatedOnly;

    /// <summary>「見ているお告げに関わる本だけ」のバー表示用件数。</summary>
    [ObservableProperty]
    private int _relatedCount;

    /// <summary>絞り込み後の件数(検索の手応え)。</summary>
    [ObservableProperty]
    private int _hitCount;

    /// <summary>問い合わせが確定した時に呼ぶ — 関連本を再計算し一覧を現在の絞り込みで引き直す。</summary>
    public void SetReading(HexagramReading? reading, string themeText)
    {
        HasReading = reading != null;
        // Both conditions must hold; a reading in a non-premium edition still sets HasReading but
        // leaves the related set null and RelatedCount at 0.
        _relatedEntries = reading != null && AppEdition.IsPremium
            ? BuildRelatedEntries(reading)
            : null;
        RelatedCount = _relatedEntries?.Count ?? 0;
        // Turning RelatedOnly off fires OnRelatedOnlyChanged, which refreshes once; the call below
        // refreshes again, so the list is rebuilt even when the flag was already off.
        if (!HasReading) RelatedOnly = false; // 問い合わせが無くなればバー自体を隠す
        RefreshEntries();
    }

    public LibraryViewerViewModel(IHexagramMasterProvider master)
    {
        ArgumentNullException.ThrowIfNull(master);
        _master = master;

        _allEntries = AppEdition.IsPremium ? PremiumReadingLibrary.AllEntries().ToList() : [];
        TotalCount = _allEntries.Count;
        // Counts UTF-16 code units of each body; the header shows the total formatted with group
        // separators for the current culture.
        TotalCharCount = _allEntries.Sum(e => e.Body.Length);
        HeaderStats = $"収録：全{TotalCount}本・{TotalCharCount:N0}字";

        var categories = new List<LibraryCategoryItem>
        {
            new(AllCategoryKey, "すべて", TotalCount)
        };
        // Grouping is ordinal, so the category keys must match exactly. OrderBy is stable:
        // categories missing from CategoryOrder all get int.MaxValue and sort after the known
        // ones, in order of first appearance.
        categories.AddRange(_allEntries
            .GroupBy(e => e.Category, StringComparer.Ordinal)
            .Select(g => new LibraryCategoryItem(g.Key, DisplayName(g.Key), g.Count()))
            .OrderBy(c => CategoryIndex(c.Name)));
        Categories = categories;

        Entries = [];
        // Sets the backing field so the change handler does not run; Entries already exists and
        // the explicit refresh below fills it once. Index 0 always exists because the "all" item
        // is added first.
        _selectedCategory = Categories[0];
        RefreshEntries();
    }

    /// <summary>絞り込み後の本。</summary>
    public ObservableCollection<PremiumReadingEntry> Entries { get; }

    private void RefreshEntries()
    {
        IEnumerable<PremiumReadingEntry> query = _allEntries;
        // The sentinel key selects no category filter, and a null selection has the same effect.
        if (SelectedCategory is { } cat && cat.Name != AllCategoryKey)
            query = query.Where(e => e.Category == cat.Name);
        if (RelatedOnly && _relatedEntries != null)
            query = query.Where(_relatedEntries.Contains);
        // A blank or whitespace-only search applies no keyword filter. Otherwise the title or body
        // must contain the trimmed text, with case ignored.
        string keyword = SearchText?.Trim() ?? "";
        if (keyword.Length > 0)
            query = query.Where(e => e.Title.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                                  || e.Body.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        // Runs the query once, so the Entries rebuild, HitCount and the selection check all see
        // the same results.
        var filtered = query.ToList();
        Entries.Clear();
        foreach (var e in filtered) Entries.Add(e);
        HitCount = filtered.Count;
        // Keeps the current selection if it survived the filters; otherwise the first hit is
        // selected, or null when nothing matched.
        if (SelectedEntry == null || !filtered.Contains(SelectedEntry))
            SelectedEntry = filtered.FirstOrDefault();
    }

    /// <summary>
    /// Each filter input re-runs the whole pipeline rather than filtering incrementally.
    /// </summary>
    partial void OnSelectedCategoryChanged(LibraryCategoryItem? value) => RefreshEntries();
    partial void OnSearchTextChanged(string value) => RefreshEntries();
    partial void OnRelatedOnlyChanged(bool value) => RefreshEntries();

    /// <summary>カテゴリ既定表示名。未知のキーはそのまま出す。</summary>
    private static readonly Dictionary<string, string> CategoryDisplayNames = new(StringComparer.Ordinal)
    {
        ["卦とテーマ深読み"] = "卦とテーマ深読み",
        ["十二消息卦深読み"] = "十二消息卦深読み",
        ["変爻数深読み"] = "変爻数深読み",
        ["上下卦の組み合わせ深読み"] = "上下卦の組み合わせ深読み",
        ["爻位×八卦深読み"] = "爻位×八卦深読み",
        ["互錯綜の読み筋深読み"] = "互錯綜の読み筋深読み",
        ["相性深読み"] = "相性深読み",
        ["立筮法の深読み"] = "立筮法の深読み",
        ["年運月運活用の深読み"] = "年運月運活用の深読み",
        ["六十四卦キーワード深読み"] = "六十四卦キーワード深読み",
    };
    /// <summary>
    /// The array position is the sort key: the first entry gets 0 and the last gets 9.
    /// </summary>
    private static readonly string[] CategoryOrder =
    {
        "卦とテーマ深読み",
        "十二消息卦深読み",
        "変爻数深読み",
        "上下卦の組み合わせ深読み",
        "爻位×八卦深読み",
        "互錯綜の読み筋深読み",
        "相性深読み",
        "立筮法の深読み",
        "年運月運活用の深読み",
        "六十四卦キーワード深読み",
    };

    /// <summary>
    /// Every mapped name currently equals its key, so display text is the category string either
    /// way.
    /// </summary>
    private static string DisplayName(string category)
        => CategoryDisplayNames.TryGetValue(category, out string? n) ? n : category;

    private static int CategoryIndex(string category)
    {
        int i = Array.IndexOf(CategoryOrder, category);
        return i >= 0 ? i : int.MaxValue;
    }

    // ---------------- 関連本の解決 ----------------

    /// <summary>本卦について引くドメインキー。</summary>
    private static readonly string[] HexagramDomains = ["love", "work"];

    /// <summary>変爻数について引く観点キー。</summary>
    private static readonly string[] ViewpointKeys = ["guide", "focus", "caution"];

    /// <summary>派生卦の型キー。</summary>
    private static readonly string[] DerivedReadingTypeKeys = ["mutual", "opposite", "inverted"];

    /// <summary>立筮法について引く態様キー。</summary>
    private static readonly string[] RisshiGuideAspectKeys = ["feature", "situation", "practice", "depth"];

    /// <summary>
    /// Gathers entries from each library lookup for the reading. A lookup that finds nothing adds
    /// nothing, and an entry reached by several keys is stored once under the entry type's
    /// equality.
    /// </summary>
    private HashSet<PremiumReadingEntry> BuildRelatedEntries(HexagramReading reading)
    {
        var set = new HashSet<PremiumReadingEntry>();
        void Add(PremiumReadingEntry? e) { if (e != null) set.Add(e); }

        // 本卦 × ドメイン
        foreach (string domain in HexagramDomains)
            Add(HexagramDomainLibrary.Find(reading.Primary.No, domain));
        // 占断月の消息卦
        Add(ShousokuLibrary.Find(SeasonalSequenceIndexFor(reading.Cast.Timestamp.Month)));
        // 変爻の数 × 観点
        int changing = reading.ChangingLinePositions.Count;
        foreach (string viewpoint in ViewpointKeys)
            Add(HenkouCountLibrary.Find(changing, viewpoint));
        // 本卦の上下卦の組み合わせ
        Add(TrigramPairLibrary.Find(reading.Primary.No));
        // Adds one lookup for each changing line, so more changing lines can add more related
        // entries.
        foreach (int pos in reading.ChangingLinePositions)
        {
            // Positions up to 3 use the lower trigram and higher positions use the upper one; for
            // example, 2 uses the lower trigram and 5 the upper.
            string trigram = pos <= 3 ? reading.Primary.LowerTrigramName : reading.Primary.UpperTrigramName;
            Add(LinePositionLibrary.Find(pos, trigram));
        }
        // 派生卦の型 × 上卦
        foreach (string type in DerivedReadingTypeKeys)
            Add(DerivedReadingLibrary.Find(type, reading.Primary.UpperTrigramName));
        // 立筮法 × 態様
        foreach (string aspect in RisshiGuideAspectKeys)
            Add(RisshiGuideLibrary.Find(reading.Cast.Method, aspect));
        // 本卦のキーワード
        Add(HexagramKeywordLibrary.Find(reading.Primary.No));
        return set;
    }

    /// <summary>月から月卦の年間順位置を引く(該当が無ければ先頭の月卦)。</summary>
    private int SeasonalSequenceIndexFor(int gregorianMonth)
    {
        // Month 3 gives the label "3月", which must match LunarMonthLabel exactly. When no label
        // matches, the first monthly hexagram is used.
        string label = $"{gregorianMonth}月";
        var all = _master.GetMonthlyHexagrams();
        var hit = all.FirstOrDefault(m => m.LunarMonthLabel == label) ?? all[0];
        return hit.SequenceIndex;
    }
}
