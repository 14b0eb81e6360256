/*
 * Takes a reading through SetChart, which resets the stopwatch when the customer id changes, then
 * fills the summary, chart SVG strings and themed excerpt and rebuilds the script chapters for the
 * current course length. On a non-premium edition, or with no reading, every displayed value is
 * cleared instead. Changing CourseMinutes re-splits the stored reading text. The commands drive
 * the stopwatch, but Tick must be called from outside to keep the label moving during a run.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// プレゼン画面（卦象）。
/// </summary>
public sealed partial class PresentationModeViewModel : ObservableObject
{
    /// <summary>テーマの選択肢。</summary>
    public IReadOnlyList<PresentationThemeOption> ThemeOptions { get; } =
    [
        new(PresentationTheme.HexagramBoard, "卦象盤"),
        new(PresentationTheme.FiveHexagramMap, "五卦一望マップ"),
        new(PresentationTheme.LinePosition, "爻位論"),
        new(PresentationTheme.ThemeReading, "テーマ別の鑑定文"),
    ];

    [ObservableProperty] private string _customerName = string.Empty;
    [ObservableProperty] private bool _hasChart;
    [ObservableProperty] private string _primarySummary = string.Empty;

    [ObservableProperty]
    private PresentationTheme _selectedTheme = PresentationTheme.HexagramBoard;

    [ObservableProperty] private string _hexagramBoardSvg = string.Empty;
    [ObservableProperty] private string _fiveHexagramMapSvg = string.Empty;
    [ObservableProperty] private string _linePositionSvg = string.Empty;
    [ObservableProperty] private string _themeReadingHeading = string.Empty;
    [ObservableProperty] private string _themeReadingBody = string.Empty;

    [ObservableProperty] private bool _isScriptTab;
    [ObservableProperty] private int _courseMinutes = 60;
    [ObservableProperty] private int _selectedChapterIndex;

    [ObservableProperty] private bool _isTimerRunning;
    [ObservableProperty] private string _elapsedLabel = "00:00";

    public ObservableCollection<ScriptChapter> ScriptChapters { get; } = new();
    public IReadOnlyList<int> CourseOptions => PresentationScriptBuilder.AvailableCourseMinutes;

    private string _readingText = "";
    /// <summary>
    /// Starting as empty text means a first SetChart with a null id counts as a change and resets
    /// the timer, while an empty id does not.
    /// </summary>
    private string? _customerId = "";
    private readonly Stopwatch _stopwatch = new();

    /// <summary>鑑定結果を反映する。</summary>
    public void SetChart(HexagramReading? reading, LinePositionAnalysis? analysis, string? customerId, string? readingText)
    {
        // This runs before _customerId is overwritten, so the timer resets only for a different
        // customer. Re-sending the same customer keeps the session time running.
        if (!string.Equals(_customerId, customerId, StringComparison.Ordinal))
        {
            ResetTimer();
        }

        HasChart = reading is not null;
        CustomerName = reading?.Subject.DisplayName ?? "";
        _customerId = customerId;

        // Clearing every field here keeps a previous customer's images and script from staying on
        // screen.
        if (!ZhouyiPro.Presentation.Navigation.AppEdition.IsPremium || reading is null)
        {
            PrimarySummary = "";
            HexagramBoardSvg = "";
            FiveHexagramMapSvg = "";
            LinePositionSvg = "";
            ThemeReadingHeading = "";
            ThemeReadingBody = "";
            _readingText = "";
            ScriptChapters.Clear();
            SelectedChapterIndex = 0;
            return;
        }

        PrimarySummary = $"第{reading.Primary.No}卦「{reading.Primary.Name}（{reading.Primary.Reading}）」／{reading.Primary.Keyword}";
        HexagramBoardSvg = HexagramSvgBuilder.HexagramBoardSvg(reading);
        FiveHexagramMapSvg = HexagramSvgBuilder.FiveHexagramMapSvg(reading);
        LinePositionSvg = analysis is null ? "" : HexagramSvgBuilder.LinePositionSvg(reading, analysis);

        _readingText = readingText ?? "";
        // Only the first section whose heading contains this text is shown. The null fallbacks
        // below turn a missing heading or body into empty text.
        var (themeHeading, themeBody) = ReadingTextSections.Split(_readingText).FirstOrDefault(s => s.Heading.Contains("テーマ別の深掘り", StringComparison.Ordinal));
        ThemeReadingHeading = themeHeading ?? "";
        ThemeReadingBody = themeBody ?? "";

        // This must follow the _readingText assignment, because RefreshScript splits that field.
        RefreshScript();
    }

    [RelayCommand]
    private void SelectTheme(PresentationTheme theme) => SelectedTheme = theme;

    [RelayCommand]
    private void SetCourseMinutes(int minutes) => CourseMinutes = minutes;

    [RelayCommand]
    private void ShowPresentTab() => IsScriptTab = false;

    [RelayCommand]
    private void ShowScriptTab() => IsScriptTab = true;

    [RelayCommand]
    private void SelectChapter(int index)
    {
        // Indices outside the chapter list, such as -1 or Count, are ignored.
        if (index >= 0 && index < ScriptChapters.Count)
        {
            SelectedChapterIndex = index;
        }
    }

    [RelayCommand]
    private void StartTimer()
    {
        // When the stopwatch is already running, this returns early and leaves the state and label
        // untouched.
        if (_stopwatch.IsRunning) return;
        _stopwatch.Start();
        IsTimerRunning = true;
        Tick();
    }

    [RelayCommand]
    private void StopTimer()
    {
        _stopwatch.Stop();
        IsTimerRunning = false;
        // Ticking after the stop freezes the label at the final elapsed time.
        Tick();
    }

    [RelayCommand]
    private void ResetTimer()
    {
        _stopwatch.Reset();
        IsTimerRunning = false;
        // The label is set directly because Tick skips a stopwatch that is stopped and at zero.
        ElapsedLabel = FormatElapsed(0);
    }

    /// <summary>経過時間の表示を更新する。</summary>
    public void Tick()
    {
        // A fresh stopwatch fails this test, so the label keeps "00:00".
        if (_stopwatch.IsRunning || _stopwatch.Elapsed > TimeSpan.Zero)
        {
            // This truncates to whole seconds, so 59.9 s shows 00:59.
            ElapsedLabel = FormatElapsed((int)_stopwatch.Elapsed.TotalSeconds);
        }
    }

    private void RefreshScript()
    {
        // Clearing first means every new chart or course change replaces the script and returns
        // the selection to the first chapter.
        ScriptChapters.Clear();
        if (!ZhouyiPro.Presentation.Navigation.AppEdition.IsPremium || string.IsNullOrWhiteSpace(_readingText))
        {
            SelectedChapterIndex = 0;
            return;
        }

        foreach (var chapter in PresentationScriptBuilder.Build(_readingText, CourseMinutes))
        {
            ScriptChapters.Add(chapter);
        }

        SelectedChapterIndex = 0;
    }

    private static string FormatElapsed(int totalSeconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, totalSeconds));
        // Hours appear only from one hour up: 3725 s gives 1:02:05, while 125 s gives 02:05.
        return span.Hours > 0 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"mm\:ss");
    }

    /// <summary>
    /// The generated hook fires only when the value actually changes, so choosing the current
    /// course again does not rebuild the script.
    /// </summary>
    partial void OnCourseMinutesChanged(int value) => RefreshScript();
}
