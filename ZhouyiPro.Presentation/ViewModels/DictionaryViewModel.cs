/*
 * Keeps an in-memory copy of the hexagram master, sorted by No, and a lowercased line-text index,
 * both built once in the constructor. Whenever the keyword, either trigram dropdown or the
 * line-text switch changes, it narrows that copy into FilteredEntries. Each such change runs
 * RefreshFilter, which also repairs the selection. A selection change then reloads
 * SelectedEntryLineTexts from the master and raises SelectedHexagram. SearchAndSelect and
 * SelectByNo use the same path by setting the bound properties, so each assignment triggers a full
 * rebuild.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.Models;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// ViewModel for the built-in 64-hexagram dictionary: a keyword box, two upper/lower trigram dropdowns, and a pick list
/// narrowed by combining them with AND. Any change rebuilds the pick list.
/// </summary>
public sealed partial class DictionaryViewModel : ObservableObject
{
    private readonly IHexagramMasterProvider _master;
    /// <summary>
    /// Every filter pass reads from this list, so FilteredEntries only ever holds these same row
    /// instances.
    /// </summary>
    private readonly IReadOnlyList<DictionaryEntryRow> _allEntries;
    /// <summary>
    /// Per hexagram No, holds the original, yomikudashi, gist and commentary of all its lines,
    /// joined with spaces and lowercased, so a keyword search never calls the master again;
    /// ToDictionary throws if the master yields two hexagrams with the same No.
    /// </summary>
    private readonly Dictionary<int, string> _lineTextHaystackByHexagram;

    /// <summary>
    /// Dropdown entry meaning "no trigram criterion". Always at index 0 of the trigram lists, and the default selection.
    /// </summary>
    public const string AnyTrigramLabel = "指定なし";

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private string _selectedUpperTrigram = AnyTrigramLabel;

    [ObservableProperty]
    private string _selectedLowerTrigram = AnyTrigramLabel;

    [ObservableProperty]
    private bool _searchLineTexts = true;

    [ObservableProperty]
    private DictionaryEntryRow? _selectedEntry;

    [ObservableProperty]
    private string _resultSummary = "";

    /// <summary>The filtered pick list. Cleared and refilled on each change.</summary>
    public ObservableCollection<DictionaryEntryRow> FilteredEntries { get; } = [];

    /// <summary>The selected hexagram's line texts in position order. Empty while nothing is selected.</summary>
    public ObservableCollection<LineTextRow> SelectedEntryLineTexts { get; } = [];

    public DictionaryViewModel(IHexagramMasterProvider master)
    {
        ArgumentNullException.ThrowIfNull(master);
        _master = master;
        _allEntries = master.GetHexagrams()
            .OrderBy(h => h.No)
            .Select(h => new DictionaryEntryRow(h.No, h.Symbol, h.Name, h.Reading, h.UpperTrigramName, h.LowerTrigramName, h.Keyword, h.Summary, h.Overview, h.FortuneScore))
            .ToArray();
        _lineTextHaystackByHexagram = master.GetHexagrams().ToDictionary(
            h => h.No,
            h => string.Join(
                    " ",
                    master.GetLineTexts(h.No).SelectMany(l => new[] { l.Original, l.Yomikudashi, l.Gist, l.Commentary }))
                .ToLowerInvariant());

        // These are two separate arrays with the same content: AnyTrigramLabel at index 0, then
        // the trigram names in the order the master returns them.
        UpperTrigramOptions = BuildTrigramOptions(master);
        LowerTrigramOptions = BuildTrigramOptions(master);

        // Field initializers bypass the generated setters, so no change handler has run yet and
        // the list would stay empty without this call.
        RefreshFilter();
        SelectedEntry = FilteredEntries.FirstOrDefault();
    }

    private static IReadOnlyList<string> BuildTrigramOptions(IHexagramMasterProvider master) =>
        new[] { AnyTrigramLabel }.Concat(master.GetTrigrams().Select(t => t.Name)).ToArray();

    public IReadOnlyList<string> UpperTrigramOptions { get; }

    public IReadOnlyList<string> LowerTrigramOptions { get; }

    /// <summary>
    /// The hexagram at <see cref="SelectedEntry"/> resolved again through the master, for consumers that want a
    /// <see cref="ZhouyiPro.Core.Domain.Hexagram"/> rather than the presentation-layer <see cref="DictionaryEntryRow"/>.
    /// </summary>
    public ZhouyiPro.Core.Domain.Hexagram? SelectedHexagram =>
        SelectedEntry is null ? null : _master.GetHexagram(SelectedEntry.No);

    partial void OnSearchTextChanged(string value) => RefreshFilter();
    partial void OnSelectedUpperTrigramChanged(string value) => RefreshFilter();
    partial void OnSelectedLowerTrigramChanged(string value) => RefreshFilter();
    partial void OnSearchLineTextsChanged(bool value) => RefreshFilter();

    partial void OnSelectedEntryChanged(DictionaryEntryRow? value)
    {
        // SelectedHexagram is computed from SelectedEntry and has no setter, so its change must be
        // raised here.
        OnPropertyChanged(nameof(SelectedHexagram));
        RefreshSelectedEntryLineTexts();
    }

    /// <summary>
    /// Rebuilds the pick list by combining the trigram narrowing and keyword match with AND. An empty keyword and both trigrams
    /// set to "no criterion" list all 64 hexagrams.
    /// </summary>
    public void RefreshFilter()
    {
        // Lowercased to match the lowercased line-text index; matching below is ordinal, so the
        // keyword must appear as an exact substring.
        var keyword = (SearchText ?? "").Trim().ToLowerInvariant();

        IEnumerable<DictionaryEntryRow> query = _allEntries;
        if (SelectedUpperTrigram != AnyTrigramLabel)
        {
            query = query.Where(e => e.UpperTrigramName == SelectedUpperTrigram);
        }

        if (SelectedLowerTrigram != AnyTrigramLabel)
        {
            query = query.Where(e => e.LowerTrigramName == SelectedLowerTrigram);
        }

        if (keyword.Length > 0)
        {
            // A hit in the entry's own haystack is enough, and line texts are checked only while
            // SearchLineTexts is on; with the switch off, a word found only in a line commentary
            // gives no match.
            query = query.Where(e =>
                e.SearchHaystack.Contains(keyword, StringComparison.Ordinal)
                || (SearchLineTexts && _lineTextHaystackByHexagram.TryGetValue(e.No, out var lines) && lines.Contains(keyword, StringComparison.Ordinal)));
        }

        // Materialized before Clear so the query runs once; Clear raises a reset and each Add
        // raises its own notification.
        var filtered = query.OrderBy(e => e.No).ToArray();

        FilteredEntries.Clear();
        foreach (var entry in filtered)
        {
            FilteredEntries.Add(entry);
        }

        // Only the fully unfiltered state uses the short total label; any criterion, even one that
        // still matches everything, switches to the matched-count form.
        ResultSummary = keyword.Length == 0 && SelectedUpperTrigram == AnyTrigramLabel
            && SelectedLowerTrigram == AnyTrigramLabel
            ? $"全{filtered.Length}卦"
            : $"該当 {filtered.Length} 卦（全64卦中）";

        // A selection that is still listed is kept; otherwise the first match is taken, or null
        // when nothing matches, which empties the line texts through OnSelectedEntryChanged.
        if (SelectedEntry is not null && !FilteredEntries.Contains(SelectedEntry))
        {
            SelectedEntry = FilteredEntries.FirstOrDefault();
        }
        else if (SelectedEntry is null)
        {
            SelectedEntry = FilteredEntries.FirstOrDefault();
        }
    }

    private void RefreshSelectedEntryLineTexts()
    {
        SelectedEntryLineTexts.Clear();

        if (SelectedEntry is null)
        {
            return;
        }

        var hexagram = _master.GetHexagram(SelectedEntry.No);
        foreach (var line in _master.GetLineTexts(SelectedEntry.No).OrderBy(l => l.LinePosition))
        {
            var isSpecial = line.LinePosition == 7;
            // Position 7 is the extra line: hexagram No.1 labels it 用九 and draws it yang, every
            // other hexagram labels it 用六 and draws it yin; positions 1-6 take their yang flag
            // from the hexagram itself.
            var positionLabel = isSpecial ? (hexagram.No == 1 ? "用九" : "用六") : PositionLabelOf(line.LinePosition);
            var isYang = isSpecial ? hexagram.No == 1 : hexagram.IsYang(line.LinePosition);
            SelectedEntryLineTexts.Add(new LineTextRow(
                line.LinePosition,
                positionLabel,
                isYang,
                isSpecial,
                false,
                line.Original,
                line.Yomikudashi,
                line.Commentary,
                string.Join("・", line.Verdicts)));
        }
    }

    /// <summary>"初爻"-"上爻". The 7th position (<c>LinePosition == 7</c>, 用九/用六) is named by <see cref="RefreshSelectedEntryLineTexts"/> itself rather than by this helper, which would fall to the <c>_</c> branch.</summary>
    public static string PositionLabelOf(int position) => position switch
    {
        1 => "初爻",
        2 => "二爻",
        3 => "三爻",
        4 => "四爻",
        5 => "五爻",
        6 => "上爻",
        _ => $"{position}爻"
    };

    /// <summary>
    /// Clears the trigram narrowing and searches the pick list with the given keyword (e.g. a hexagram name or reading).
    /// </summary>
    public void SearchAndSelect(string keyword)
    {
        // Trigrams are reset before the keyword, so the final rebuild runs without trigram
        // narrowing; the selection is kept if it still matches, else the first match is taken.
        SelectedUpperTrigram = AnyTrigramLabel;
        SelectedLowerTrigram = AnyTrigramLabel;
        SearchText = keyword;
    }

    /// <summary>Clears narrowing and selects the hexagram No.1-64 on the pick list directly.</summary>
    public void SelectByNo(int hexagramNo)
    {
        SearchText = "";
        SelectedUpperTrigram = AnyTrigramLabel;
        SelectedLowerTrigram = AnyTrigramLabel;
        // After the resets the list holds every entry; a number not on it, such as 0 or 65, leaves
        // the selection as RefreshFilter left it.
        var match = FilteredEntries.FirstOrDefault(e => e.No == hexagramNo);
        if (match is not null)
        {
            SelectedEntry = match;
        }
    }
}
