/*
 * Drives the live reading panel: SetChart takes a cast reading, a customer id and the full reading
 * text, fills the display lines and reloads that customer's note history from the note store.
 * Theme selection re-filters the reading text into Sections without changing it, and starting an
 * edit switches the theme to that note's. A stopwatch times the session; its label changes only
 * when Tick runs, and its elapsed seconds are stamped onto each saved note. Notes are appended,
 * updated or deleted through the store, then the history is reloaded from it. Non-premium editions
 * blank the reading and refuse every note action.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Presentation.Services;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Presentation.Navigation;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>ライブ鑑定コックピット（Zero-UI Readingの周易実装）。
/// 客前に表示する行（テーマ・顧客名・質問）と、術者だけが見る詳細パネル
/// （卦情報の行・焦点ロジック・セクション一覧）を持つ。テーマ選択は
/// テキストを書き換えずにセクションを絞り込む read-only 機能。</summary>
public sealed partial class LiveCockpitViewModel : ObservableObject
{
    /// <summary>
    /// Each label maps to heading fragments; a section is kept when its heading contains any
    /// fragment. The first entry is both the initial selection and the fallback for an unknown
    /// theme, so it must stay first.
    /// </summary>
    private static readonly (string Label, string[] Headings)[] ThemeFilters =
    {
        ("総合", new[] { "総論", "本卦の意味", "変爻と焦点爻辞", "五卦の構造", "爻位論", "開運のヒント", "テーマ別の深掘り（総合）" }),
        ("恋愛・結婚", new[] { "テーマ別の深掘り（恋愛・結婚）", "本卦の意味", "変爻と焦点爻辞" }),
        ("仕事・転職", new[] { "テーマ別の深掘り（仕事・転職）", "本卦の意味", "変爻と焦点爻辞" }),
        ("対人", new[] { "テーマ別の深掘り（対人）", "本卦の意味", "変爻と焦点爻辞" }),
        ("金運", new[] { "テーマ別の深掘り（金運）", "本卦の意味", "変爻と焦点爻辞" }),
        ("健康", new[] { "テーマ別の深掘り（健康）", "本卦の意味", "変爻と焦点爻辞" })
    };

    private readonly ICockpitNoteStore _noteStore;
    private readonly IConfirmationDialog? _confirmationDialog;
    private HexagramReading? _reading;
    private string _readingText = "";
    /// <summary>
    /// Starts as "" rather than null, so a first SetChart with a null id still counts as a customer
    /// change under the ordinal comparison and resets the session state.
    /// </summary>
    private string? _customerId = "";
    /// <summary>
    /// Runs across Start/Stop pairs until reset, and its whole seconds are stored with each new
    /// note.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _stopwatch = new();

    public LiveCockpitViewModel(ICockpitNoteStore noteStore, IConfirmationDialog? confirmationDialog = null)
    {
        _noteStore = noteStore;
        _confirmationDialog = confirmationDialog;
        ThemeLabels = ThemeFilters.Select(t => t.Label).ToList();
        Sections = new ObservableCollection<CockpitReadingSection>();
        NoteHistory = new ObservableCollection<CockpitNoteListItem>();
        // Sets the backing field directly, so OnSelectedThemeChanged does not fire and Sections
        // stays empty until SetChart supplies text.
        _selectedTheme = ThemeLabels[0];
    }

    /// <summary>テーマ選択肢（客前表示・操作の両方で使用）</summary>
    public IReadOnlyList<string> ThemeLabels { get; }

    /// <summary>フィルタ適用後の鑑定文セクション（術者パネルのみ表示）</summary>
    public ObservableCollection<CockpitReadingSection> Sections { get; }

    /// <summary>選択顧客の鑑定メモ履歴（新しい順）</summary>
    public ObservableCollection<CockpitNoteListItem> NoteHistory { get; }

    /// <summary>
    /// Must be called again whenever the chart or customer changes. The timer and note-editing
    /// state survive only while the customer id is unchanged.
    /// </summary>
    public void SetChart(HexagramReading? reading, string? customerId, string? readingText)
    {
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
            NoteText = "";
            EditingEntryId = "";
            SelectedNote = null;
        }

        // Outside premium, the reading and text are dropped here, so RefreshSections and the
        // display branch below both see nothing to show.
        _reading = AppEdition.IsPremium ? reading : null;
        _customerId = customerId;
        _readingText = AppEdition.IsPremium ? (readingText ?? "") : "";
        HasReading = reading != null;

        if (reading == null || !AppEdition.IsPremium)
        {
            SummaryLine = "顧客を選び、立筮を実行すると要約が表示されます。";
            CustomerName = "";
            QuestionLine = "";
            CastLine = "";
            PrimaryLine = "";
            TransformedLine = "";
            ChangingLine = "";
            HasChangingLine = false;
            FocusLine = "";
            Sections.Clear();
        }
        else
        {
            CustomerName = reading.Subject.DisplayName;
            QuestionLine = string.IsNullOrWhiteSpace(reading.Subject.Question) ? "（質問文なし）" : reading.Subject.Question;
            // Joins the method label, the local cast time and, only when a seed exists, the seed,
            // with full-width spaces between them.
            CastLine = ZhouyiCodes.Label(reading.Cast.Method) + "　"
                + reading.Cast.Timestamp.ToLocalTime().ToString("yyyy/MM/dd HH:mm")
                + (reading.Cast.Seed is { } s ? $"　シード {s}" : "");
            PrimaryLine = $"第{reading.Primary.No}卦「{reading.Primary.Name}（{reading.Primary.Reading}）」／{reading.Primary.Keyword}";
            // Transformed is dereferenced only when a changing line exists.
            TransformedLine = reading.HasNoChangingLine
                ? "之卦：変爻なし（本卦と同じ）"
                : $"之卦：第{reading.Transformed!.No}卦「{reading.Transformed.Name}」";
            HasChangingLine = !reading.HasNoChangingLine;
            // For positions 1 and 6 this gives "変爻：初爻・上爻".
            ChangingLine = reading.HasNoChangingLine
                ? "変爻なし"
                : "変爻：" + string.Join("・", reading.ChangingLinePositions.Select(PositionLabel));
            FocusLine = FocusRuleLine(reading);
            SummaryLine = $"{CustomerName} 様（{reading.Subject.Theme}）　{PrimaryLine}";
            RefreshSections();
        }

        // Runs on both branches, so a chosen customer's notes still appear before any cast.
        RefreshNoteHistory();
    }

    [RelayCommand]
    private void SelectTheme(string? theme)
    {
        // A null or unknown theme is still stored; RefreshSections then falls back to the first
        // filter's headings.
        SelectedTheme = theme!;
    }

    private void RefreshSections()
    {
        Sections.Clear();
        if (!AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            return;
        }

        // For an unmatched label FirstOrDefault yields a default tuple whose Headings is null,
        // which the ?? replaces with the first filter's headings.
        var keywords = ThemeFilters.FirstOrDefault(t => t.Label == SelectedTheme).Headings ?? ThemeFilters[0].Headings;
        // Sections keep their order in the text, and those with a blank body are skipped even when
        // the heading matches.
        foreach (var (heading, body) in ReadingTextSections.Split(_readingText))
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                continue;
            }

            // Plain ordinal substring match: any heading containing 本卦の意味 passes under every
            // theme, because every filter lists it.
            if (keywords.Any(k => heading.Contains(k, StringComparison.Ordinal)))
            {
                Sections.Add(new CockpitReadingSection(heading, body));
            }
        }
    }

    private void RefreshNoteHistory()
    {
        // Cleared before the checks, so a non-premium edition, a missing customer or a load
        // failure all leave an empty list.
        NoteHistory.Clear();
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "顧客を選ぶと、その方の鑑定メモ履歴を表示します。";
            return;
        }

        try
        {
            // OrderByDescending reads every entry before the first is added, so a throwing Load
            // adds nothing, and the newest note comes first.
            foreach (var entry in _noteStore.Load(_customerId).OrderByDescending(e => e.SavedAt))
            {
                // The last argument is the list text: local save time, theme and elapsed time on
                // the first line, the note body on the next.
                NoteHistory.Add(new CockpitNoteListItem(
                    entry.EntryId,
                    entry.SavedAt,
                    entry.Theme,
                    entry.ElapsedSeconds,
                    entry.Text,
                    $"{entry.SavedAt.ToLocalTime():yyyy/MM/dd HH:mm}（{entry.Theme}・{FormatElapsed(entry.ElapsedSeconds)}）\n{entry.Text}"));
            }

            NoteStatus = NoteHistory.Count == 0
                ? "この方の鑑定メモ履歴はまだありません。"
                : $"この方の鑑定メモ履歴 {NoteHistory.Count} 件。";
        }
        catch
        {
            // Any load error is swallowed here; only this status reports it.
            NoteStatus = "鑑定メモ履歴を読み込めませんでした。";
        }
    }

    [ObservableProperty]
    private bool _hasReading;

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private string _summaryLine = "顧客を選び、立筮を実行すると要約が表示されます。";

    [ObservableProperty]
    private string _questionLine = "";

    // --- 術者専用のパネル（客前表示では使わない） ---

    [ObservableProperty]
    private string _castLine = "";

    [ObservableProperty]
    private string _primaryLine = "";

    [ObservableProperty]
    private string _transformedLine = "";

    [ObservableProperty]
    private string _changingLine = "";

    [ObservableProperty]
    private bool _hasChangingLine;

    [ObservableProperty]
    private string _focusLine = "";

    /// <summary>
    /// Never null after construction, because the constructor assigns the first label.
    /// </summary>
    [ObservableProperty]
    private string _selectedTheme;

    // --- 鑑定メモ ---

    [ObservableProperty]
    private string _noteText = "";

    [ObservableProperty]
    private string _noteStatus = "鑑定メモを入力し、「メモを履歴に保存」で保存できます。";

    [ObservableProperty]
    private CockpitNoteListItem? _selectedNote;

    /// <summary>
    /// Empty means no edit is in progress; UpdateSelectedNote refuses to run while it is empty.
    /// </summary>
    [ObservableProperty]
    private string _editingEntryId = "";

    // --- タイマー ---

    [ObservableProperty]
    private string _elapsedLabel = "00:00";

    [ObservableProperty]
    private bool _isTimerRunning;

    /// <summary>
    /// Also fires when BeginEditSelectedNote adopts a note's theme, so the sections follow the note
    /// being edited.
    /// </summary>
    partial void OnSelectedThemeChanged(string value)
    {
        RefreshSections();
    }

    [RelayCommand]
    private void StartTimer()
    {
        // Starting twice is a no-op; starting after a stop resumes from the accumulated time
        // instead of zero.
        if (_stopwatch.IsRunning)
        {
            return;
        }

        _stopwatch.Start();
        IsTimerRunning = true;
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        // Stopping keeps the elapsed time, so a note saved afterwards still records the session
        // length.
        _stopwatch.Stop();
        IsTimerRunning = false;
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>
    /// Public so the view can call it on its own interval; the label never advances by itself.
    /// </summary>
    public void Tick()
    {
        // Skips a never-started, zero watch; 75.9 seconds truncates to 75 and shows "01:15".
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    [RelayCommand]
    private void SaveNoteToHistory()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId))
        {
            NoteStatus = "メモを保存する顧客が選択されていません。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "保存するメモを入力してください。";
            return;
        }

        try
        {
            // The id is "Z-" plus a 32-digit hex GUID; the elapsed time is truncated to whole
            // seconds and the text is trimmed.
            var entry = new CockpitNoteEntry(
                DateTimeOffset.Now,
                SelectedTheme,
                (int)_stopwatch.Elapsed.TotalSeconds,
                NoteText.Trim(),
                "Z-" + Guid.NewGuid().ToString("N"));
            _noteStore.Append(_customerId, entry);
            NoteText = "";
            // Saving while an edit is in progress creates a new entry and abandons the edit.
            EditingEntryId = "";
            ResetTimer();
            RefreshNoteHistory();
            // Written after RefreshNoteHistory so it replaces the count message that call sets.
            NoteStatus = $"{CustomerName} 様の鑑定メモを履歴に保存しました（{DateTime.Now:HH:mm}）。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの保存に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void BeginEditSelectedNote()
    {
        if (SelectedNote == null)
        {
            NoteStatus = "編集するメモを履歴から選択してください。";
            return;
        }

        // Only loads the note into the editor; nothing is written until UpdateSelectedNote.
        EditingEntryId = SelectedNote.EntryId;
        SelectedTheme = SelectedNote.Theme;
        NoteText = SelectedNote.Text;
        NoteStatus = "選択したメモを編集中です。修正後に「変更を保存」を押してください。";
    }

    [RelayCommand]
    private void UpdateSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (string.IsNullOrWhiteSpace(_customerId) || string.IsNullOrWhiteSpace(EditingEntryId))
        {
            NoteStatus = "先に履歴から編集するメモを選択してください。";
            return;
        }

        if (string.IsNullOrWhiteSpace(NoteText))
        {
            NoteStatus = "メモ本文を空にはできません。";
            return;
        }

        // Looks only in the loaded history; the original save time and elapsed seconds are kept,
        // while the theme becomes whatever is selected now.
        var target = NoteHistory.FirstOrDefault(x => x.EntryId == EditingEntryId);
        if (target == null)
        {
            NoteStatus = "更新対象のメモが見つかりません。履歴を再読み込みしてください。";
            return;
        }

        try
        {
            _noteStore.Update(_customerId, new CockpitNoteEntry(target.SavedAt, SelectedTheme, target.ElapsedSeconds, NoteText.Trim(), target.EntryId));
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "鑑定メモの変更を保存しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの更新に失敗しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void DeleteSelectedNote()
    {
        if (!AppEdition.IsPremium)
        {
            NoteStatus = "ライブ鑑定コックピットはプロプレミアム版限定の機能です。";
            return;
        }

        if (SelectedNote == null)
        {
            NoteStatus = "削除するメモを履歴から選択してください。";
            return;
        }

        // With no dialog injected, deletion goes ahead without asking; a declined prompt leaves
        // the text, edit state and history untouched.
        if (_confirmationDialog != null && !_confirmationDialog.Confirm("鑑定メモの削除", "選択した鑑定メモを削除します。元に戻せません。"))
        {
            return;
        }

        try
        {
            _noteStore.Delete(_customerId!, SelectedNote.EntryId);
            NoteText = "";
            EditingEntryId = "";
            RefreshNoteHistory();
            NoteStatus = "選択した鑑定メモを削除しました。";
        }
        catch (Exception ex)
        {
            NoteStatus = "メモの削除に失敗しました: " + ex.Message;
        }
    }

    private static string FormatElapsed(int totalSeconds)
    {
        // Negative input is clamped to zero; hours appear only from one hour up, so 3725 gives
        // "1:02:05" and 59 gives "00:59".
        var ts = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        return ts.Hours > 0 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Rules that name lines list their focus targets; an unlisted rule yields an empty string.
    /// </summary>
    private static string FocusRuleLine(HexagramReading reading) => reading.FocusRule switch
    {
        FocusRule.PrimaryHexagramStatement => "焦点：本卦の卦辞",
        FocusRule.TransformedHexagramStatement => "焦点：之卦の卦辞",
        FocusRule.ChangingLines => "焦点：変爻（" + string.Join("、", reading.FocusTargets.Select(PositionLabel)) + "）の爻辞",
        FocusRule.UnchangedLines => "焦点：之卦側の不変爻（" + string.Join("、", reading.FocusTargets.Select(PositionLabel)) + "）の爻辞",
        FocusRule.QianUseNine => "焦点：乾為天の用九",
        FocusRule.KunUseSix => "焦点：坤為地の用六",
        _ => ""
    };

    /// <summary>
    /// Values outside 1 to 6 fall back to the number followed by 爻.
    /// </summary>
    private static string PositionLabel(int position) => position switch
    {
        1 => "初爻",
        2 => "二爻",
        3 => "三爻",
        4 => "四爻",
        5 => "五爻",
        6 => "上爻",
        _ => position + "爻"
    };
}
