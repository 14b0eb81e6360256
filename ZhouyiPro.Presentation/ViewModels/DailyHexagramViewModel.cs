/*
 * Turns a date typed by the user into a hexagram reading that is shown only in the premium
 * edition. A valid date becomes SelectedDate and triggers Recompute. An invalid one only sets an
 * error message, so the last valid date and its reading stay on screen. Recompute gets the reading
 * for SelectedDate from DailyHexagramService and turns the primary hexagram, its changing lines
 * and the transformed hexagram into one DailyHexagramDisplay. It then fetches guidance text and
 * refills the proverb list by hexagram number. Non-premium editions get everything cleared and a
 * notice instead.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// 今日の一卦のViewModel（プロプレミアム専用機能）。
/// 「今日の一卦」は<see cref="DailyHexagramService"/>により日付だけをシードに決定的に立筮するため、
/// 氏名・生年月日を入れても絶対に反映されないことを画面上にも常時表示する。
/// 任意日付では閲覧日による恣意的な引き直しを防ぐため、入力した日付のみを使う。
/// </summary>
public sealed partial class DailyHexagramViewModel : ObservableObject
{
    /// <summary>
    /// Only these two exact patterns parse, and both yield the same DateOnly; Format always writes
    /// the hyphen form back into the field.
    /// </summary>
    private static readonly string[] AcceptedDateFormats = { "yyyy-MM-dd", "yyyy/MM/dd" };

    private readonly IZhouyiEngine _engine;
    private readonly IZhouyiFortuneTextGenerator _fortuneTextGenerator;

    public DailyHexagramViewModel(IZhouyiEngine engine, IZhouyiFortuneTextGenerator fortuneTextGenerator)
    {
        _engine = engine;
        _fortuneTextGenerator = fortuneTextGenerator;
        var today = DateOnly.FromDateTime(DateTime.Now);
        // Setting the backing fields directly runs no change handler, so Recompute is called
        // explicitly, and only after LibraryEntries exists because it clears and fills that
        // collection.
        _selectedDate = today;
        _selectedDateText = Format(today);
        LibraryEntries = new ObservableCollection<PremiumReadingEntry>();
        Recompute();
    }

    /// <summary>
    /// 今日の卦の卦意に関連する故事・成語の表示用（
    /// <see cref="PremiumReadingLibrary.Enabled"/>がtrueのときのみ使用する）。1件も残っていない間は見出しごと非表示にする。
    /// </summary>
    public ObservableCollection<PremiumReadingEntry> LibraryEntries { get; }

    /// <summary>故事・成語が1件以上あるか。</summary>
    public bool HasLibraryEntries => LibraryEntries.Count > 0;

    /// <summary>故事・成語の解説文全文を表示する機能のフラグ。</summary>
    public bool LibraryEnabled => PremiumReadingLibrary.Enabled;

    /// <summary>日付本位のシードであること・入力日付を変えても変わらないことの明示。</summary>
    public string ReproducibilityNotice =>
        "「今日の一卦」は日付だけをもとにしたシードで三枚銅貨法の立筮を行います。氏名や生年月日は" +
        "使わないため、同じ日付であれば、いつ・誰が開いても必ず同じ卦が表示されます（引き直しはできません）。";

    /// <summary>今日（または任意日付をもとに算出した一日）の一卦。</summary>
    [ObservableProperty]
    private DailyHexagramDisplay? _today;

    /// <summary>ガイダンス文。</summary>
    [ObservableProperty]
    private string _guidanceText = "";

    /// <summary>日付入力欄（yyyy-MM-dd / yyyy/MM/dd）。</summary>
    [ObservableProperty]
    private string _selectedDateText;

    /// <summary><see cref="SelectedDateText"/>の解析結果を反映した最終値。</summary>
    [ObservableProperty]
    private DateOnly _selectedDate;

    /// <summary>日付入力の解析エラー表示（解析失敗時は直近の有効日付を維持する）。</summary>
    [ObservableProperty]
    private string _dateInputStatus = "";

    /// <summary>今日に戻す（システムの現在日付＝ローカル時刻準拠）。</summary>
    [RelayCommand]
    private void GoToToday() => SelectedDateText = Format(DateOnly.FromDateTime(DateTime.Now));

    /// <summary>
    /// The generated setter calls this only when the text really changes, so GoToToday while
    /// today's text is already shown triggers no recompute.
    /// </summary>
    partial void OnSelectedDateTextChanged(string value)
    {
        var parsed = TryParseDate(value);
        if (parsed is null)
        {
            // SelectedDate and the current display are left untouched, so a half-typed date never
            // blanks the reading.
            DateInputStatus = "日付は yyyy-MM-dd または yyyy/MM/dd の形式で入力してください。";
            return;
        }

        DateInputStatus = "";
        SelectedDate = parsed.Value;
        Recompute();
    }

    private void Recompute()
    {
        if (!AppEdition.IsPremium)
        {
            Today = null;
            GuidanceText = "今日の一卦はプロプレミアム版限定の機能です。";
            LibraryEntries.Clear();
            // HasLibraryEntries and LibraryEnabled are computed properties, so the view sees their
            // new values only through these explicit notifications.
            OnPropertyChanged(nameof(HasLibraryEntries));
            OnPropertyChanged(nameof(LibraryEnabled));
            return;
        }

        // Every display value below comes from this one result for SelectedDate.
        var result = DailyHexagramService.Compute(_engine, SelectedDate);
        var reading = result.Reading;
        var primary = reading.Primary;

        // StatementBody falls back to Summary when the paraphrase is null or whitespace. With
        // changing lines at positions 1 and 5 the label reads 初爻・五爻 and TransformedLabel names the
        // transformed hexagram. With no changing line the label says so and TransformedLabel is
        // empty.
        Today = new DailyHexagramDisplay(
            Date: result.Date,
            Seed: result.Seed,
            HexagramNo: primary.No,
            Symbol: primary.Symbol,
            Name: primary.Name,
            Reading: primary.Reading,
            Keyword: primary.Keyword,
            StatementBody: string.IsNullOrWhiteSpace(primary.GuaCiParaphrase) ? primary.Summary : primary.GuaCiParaphrase,
            Advice: primary.Advice,
            HasChangingLine: !reading.HasNoChangingLine,
            ChangingLineLabel: reading.HasNoChangingLine ? "変爻なし"
                : string.Join("・", reading.ChangingLinePositions.Select(PositionLabel)),
            TransformedLabel: reading.HasNoChangingLine ? ""
                : $"之卦：第{reading.Transformed.No}卦「{reading.Transformed.Name}」");

        // The guidance text receives the selected date as well as the reading.
        GuidanceText = _fortuneTextGenerator.GenerateDaily(reading, SelectedDate);

        // 今日の卦の卦意に関連する故事・成語を卦番号で引いて表示する。
        LibraryEntries.Clear();
        // An entry is added only when the library flag is on and a keyword entry exists for the
        // primary hexagram number, so at most one entry is shown.
        if (PremiumReadingLibrary.Enabled)
        {
            var primaryEntry = HexagramKeywordLibrary.Find(primary.No);
            if (primaryEntry is not null)
                LibraryEntries.Add(primaryEntry);
        }
        OnPropertyChanged(nameof(HasLibraryEntries));
        OnPropertyChanged(nameof(LibraryEnabled));
    }

    /// <summary>
    /// Maps positions 1 to 6 to the traditional line names; any other number falls back to the
    /// number followed by 爻.
    /// </summary>
    private static string PositionLabel(int position) => position switch
    {
        1 => "初爻",
        2 => "二爻",
        3 => "三爻",
        4 => "四爻",
        5 => "五爻",
        6 => "上爻",
        _ => $"{position}爻",
    };

    private static DateOnly? TryParseDate(string? text)
    {
        // Null or blank input counts as a parse failure and shows the format message.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Surrounding whitespace is trimmed, and the invariant culture makes parsing independent
        // of the UI culture.
        return DateOnly.TryParseExact(text.Trim(), AcceptedDateFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date) ? date : null;
    }

    /// <summary>
    /// Writes the same hyphen form the field accepts, so assigning the result to SelectedDateText
    /// parses back without error.
    /// </summary>
    private static string Format(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>
/// 今日の一卦の表示用データ（プレゼンテーション層専用）。
/// ビジネスロジックを持たない。
/// </summary>
public sealed record DailyHexagramDisplay(
    DateOnly Date,
    long Seed,
    int HexagramNo,
    string Symbol,
    string Name,
    string Reading,
    string Keyword,
    string StatementBody,
    string Advice,
    bool HasChangingLine,
    string ChangingLineLabel,
    string TransformedLabel);
