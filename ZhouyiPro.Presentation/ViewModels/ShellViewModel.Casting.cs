/*
 * Coordinates the I Ching reading workflow on top of the shared fortune shell: a cast request is
 * built from the intake fields, sent to the engine, derived into a reading with the current
 * ruleset's changing-line rule, and turned into reading text. Setting LastReading refreshes the
 * chart and library; the generated text then goes to the preview, the editor and the companion
 * panels, and can be saved to the selected customer's session. A subject key records which inputs
 * produced the editor text, so a later regeneration can tell whether the user's edits still apply.
 * Edition and trial state decide which menu is shown and which cast methods are accepted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Presentation.ViewModels;
using ZhouyiPro.Application.Readings;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.Models;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Rulesets;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// アプリのシェル。<see cref="FortuneKit.Presentation.ViewModels.FortuneShellViewModelBase"/> の上に、
/// ZhouyiPro（易経）の業務 — 立筮・卦象盤・爻辞・顧客管理・相性鑑定・PDF書出し — を束ねる。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// 直前（または現在）の立筮結果。更新されると
    /// <see cref="RefreshChartPresentation"/> と文庫の対象卦も連動して更新される。
    /// </summary>
    public HexagramReading? LastReading
    {
        get => _lastReading;
        private set
        {
            // SetProperty returns true only when the value actually changes, so assigning an equal
            // reading does not refresh the chart or the library.
            if (SetProperty(ref _lastReading, value))
            {
                RefreshChartPresentation();
                // The library receives the theme text as it stands at the moment of assignment,
                // not the theme stored in the reading.
                Library.SetReading(value, IntakeThemeText);
            }
        }
    }

    /// <summary>PDF出力で選べる意匠（プレミアム版では限定意匠を追加）。</summary>
    public IReadOnlyList<ReportDesignThemeInfo> PdfDesignThemeOptions => AppEdition.IsPremium
        ? [.. base.DesignThemeOptions,
            new ReportDesignThemeInfo("eki-sumi", "易墨（墨×白・簡素な意匠・プレミアム限定）"),
            new ReportDesignThemeInfo("kinari-kon", "生成り紺（生成り×紺・プレミアム限定）")]
        : base.DesignThemeOptions;

    /// <summary>エディション名の副題。</summary>
    public string EditionTagline => IsTrial
        ? "Trial Edition"
        : AppEdition.Kind == FortuneEditionKind.Premium ? "Professional Premium Edition" : "Professional Edition";

    /// <summary>体験版の機能制限の案内。</summary>
    public string TrialNotice =>
        "体験版：三枚銅貨法による立筮と鑑定文の閲覧のみご利用いただけます。本筮法・略筮法などその他の立筮法・手動入力・PDF出力・相性鑑定・顧客管理・AIアシスタントは製品版の機能です。";

    // ---------------- 画面遷移 ----------------

    /// <inheritdoc />
    protected override void NavigateToActivation() => SelectedScreen = AppScreen.Activation;

    /// <inheritdoc />
    protected override void NavigateToDashboard() => SelectedScreen = IsTrial ? AppScreen.Intake : AppScreen.Dashboard;

    /// <inheritdoc />
    protected override void NavigateToDiagnostics() => SelectedScreen = AppScreen.FirstRun;

    // ---------------- 子ビューモデル ----------------

    public DictionaryViewModel Dictionary { get; }
    public ReportStudioViewModel ReportStudio { get; }
    public LibraryViewerViewModel Library { get; }
    public DailyHexagramViewModel DailyHexagram { get; }
    public LiveCockpitViewModel LiveCockpit { get; }
    public MailReadingPackViewModel MailReadingPack { get; }

    // ---------------- ナビゲーション ----------------

    public ObservableCollection<NavItem> NavItems { get; }
    public ObservableCollection<AppointmentDto> Appointments { get; }
    public ObservableCollection<ManualLineEntry> ManualLines { get; }
    /// <summary>
    /// Holds the full edition menu, which replaces the trial menu whenever the trial state ends.
    /// </summary>
    private IReadOnlyList<NavItem> EditionNavItems { get; }

    // ---------------- ナビゲーション（エディション別） ----------------

    private static IReadOnlyList<NavItem> BuildEditionNavItems()
    {
        // Only Premium gets the extended list; every other edition gets the Pro list, and the
        // trial menu is chosen separately in ApplyTrialRestrictions.
        return AppEdition.Kind == FortuneEditionKind.Premium ? BuildPremiumNavItems() : BuildProNavItems();
    }

    private static List<NavItem> BuildPremiumNavItems()
    {
        // The Pro builder returns a fresh list on every call, so inserting into it here leaves the
        // Pro menu untouched.
        var items = BuildProNavItems();
        items.Insert(items.FindIndex(i => i.Screen == AppScreen.Dashboard) + 1, new NavItem(AppScreen.DailyHexagram, "今日の一卦", ""));
        // Each insert looks up its anchor after the earlier inserts, so this order matters: the
        // next two lines anchor on entries added just before them. If an anchor were missing,
        // FindIndex would give -1 and the item would go to the top.
        items.Insert(items.FindIndex(i => i.Screen == AppScreen.Fortune) + 1, new NavItem(AppScreen.LiveCockpit, "ライブ鑑定コックピット", ""));
        items.Insert(items.FindIndex(i => i.Screen == AppScreen.LiveCockpit) + 1, new NavItem(AppScreen.MailReadingPack, "メール鑑定パック", ""));
        items.Insert(items.FindIndex(i => i.Screen == AppScreen.MailReadingPack) + 1, new NavItem(AppScreen.PresentationMode, "プレゼンモード", ""));
        items.Insert(items.FindIndex(i => i.Screen == AppScreen.Pdf) + 1, new NavItem(AppScreen.ReportStudio, "鑑定書スタジオ", ""));
        items.Insert(items.FindIndex(i => i.Screen == AppScreen.Dictionary) + 1, new NavItem(AppScreen.LibraryViewer, "解説文庫", ""));
        return items;
    }

    private static List<NavItem> BuildProNavItems() =>
    [
        new(AppScreen.Dashboard, "ダッシュボード"),
        new(AppScreen.Customers, "顧客管理"),
        new(AppScreen.Intake, "鑑定実行（立筮）"),
        new(AppScreen.Chart, "卦象盤"),
        new(AppScreen.Details, "詳細（爻辞・爻位論）"),
        new(AppScreen.Fortune, "運勢（年運・月運・日運）"),
        new(AppScreen.Comparison, "流派比較"),
        new(AppScreen.Compatibility, "相性鑑定"),
        new(AppScreen.Group, "グループ相性"),
        new(AppScreen.Editor, "鑑定文エディタ"),
        new(AppScreen.Pdf, "PDF出力"),
        new(AppScreen.Practice, "予約・売上"),
        new(AppScreen.Dictionary, "六十四卦事典"),
        new(AppScreen.Tools, "ツール"),
        new(AppScreen.RulesetSettings, "流派・設定"),
        new(AppScreen.Master, "マスタ"),
        new(AppScreen.Ai, "AIアシスタント"),
        new(AppScreen.Settings, "設定"),
    ];

    /// <summary>
    /// An expression-bodied property, so every read builds a new four-item list.
    /// </summary>
    private static IReadOnlyList<NavItem> TrialNavItems =>
    [
        new(AppScreen.Intake, "鑑定実行（立筮）"),
        new(AppScreen.Chart, "卦象盤"),
        new(AppScreen.Editor, "鑑定文"),
        new(AppScreen.Settings, "設定"),
    ];

    /// <summary>
    /// 体験版状態（認証結果・「一時休止」）に合わせて機能制限を反映する。
    /// 体験版: ナビゲーションを立筮・卦象盤・鑑定文（お試し範囲）のみに絞り、未対応の筮法メニューを落とす。
    /// 製品版: 顧客管理・PDF・相性鑑定が戻る。
    /// </summary>
    private void ApplyTrialRestrictions()
    {
        // IsTrial is read once so the menu and the cast-method reset below use the same state.
        var trial = IsTrial;
        // The bound collection is cleared and refilled in place rather than replaced, so the view
        // keeps the same instance and receives change notifications.
        NavItems.Clear();
        foreach (var item in trial ? TrialNavItems : EditionNavItems)
        {
            NavItems.Add(item);
        }

        // ParseCastMethod maps an unknown label to Coin, so only a recognised non-coin
        // method triggers the reset.
        if (trial && ParseCastMethod(SelectedCastMethodLabel) != CastMethod.Coin)
        {
            SelectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Coin);
        }

        // These properties are computed from the edition and trial state, so the view must be told
        // to read them again.
        OnPropertyChanged(nameof(ProductName));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(EditionTagline));
        OnPropertyChanged(nameof(IsTrialEdition));
        OnPropertyChanged(nameof(TrialNotice));
    }

    /// <inheritdoc />
    protected override void OnActivationStateChanged() => ApplyTrialRestrictions();

    // ---------------- 表示用の文言ヘルパー ----------------

    /// <summary>爻の値（6〜9）を「名称（値）」の書式で表示する。</summary>
    public static string LineValueLabel(int value) => $"{ZhouyiCodes.Label((LineValue)value)}（{value}）";
    /// <summary>現在選択中の流派プロファイル（解釈の差分を持つ）。</summary>
    public ZhouyiRulesetProfile CurrentRuleset => _rulesetCatalog.GetRequired(SelectedRulesetId);

    /// <summary>流派の選択肢（表示順）。</summary>
    public IReadOnlyList<RulesetOptionItem> RulesetOptions =>
        [.. _rulesetCatalog.GetAll().Select(p => new RulesetOptionItem(p.RulesetId, p.DisplayName, p.Description))];

    /// <summary>現在の流派の概要（表示用の一行文字列）。</summary>
    public string CurrentRulesetLabel => $"{CurrentRuleset.DisplayName}（立筮法: {ZhouyiCodes.Label(CurrentRuleset.DefaultCastMethod)}／変爻解釈: {ZhouyiCodes.Label(CurrentRuleset.ChangingLineRuleSet)}／" +
                                          $"用九用六: {(CurrentRuleset.UseQianKunSpecialLines ? "採用" : "不採用")}／表示: {(CurrentRuleset.DisplayMode == DerivedHexagramDisplayMode.AllFive ? "五卦一望" : "本卦・之卦のみ")}）";

    /// <summary>
    /// The FirstOrDefault overload with a default value returns Coin when no method's label
    /// matches, including for an empty label.
    /// </summary>
    private static CastMethod ParseCastMethod(string label) =>
        Enum.GetValues<CastMethod>().FirstOrDefault(m => ZhouyiCodes.Label(m) == label, CastMethod.Coin);

    /// <summary>
    /// Any label that matches no rule falls back to ZhuXi.
    /// </summary>
    private static ChangingLineRuleSet ParseChangingRule(string label) =>
        Enum.GetValues<ChangingLineRuleSet>().FirstOrDefault(m => ZhouyiCodes.Label(m) == label, ChangingLineRuleSet.ZhuXi);

    // ---------------- コマンド ----------------

    [RelayCommand]
    private void Navigate(AppScreen screen) => SelectedScreen = screen;

    [RelayCommand]
    private void ExecuteCast()
    {
        var method = ParseCastMethod(SelectedCastMethodLabel);
        // The trial check is repeated here because the method label can change after the trial
        // restrictions were applied.
        if (IsTrial && method != CastMethod.Coin)
        {
            StatusMessage = "体験版では三枚銅貨法のみお試しいただけます。ライセンス認証で他の立筮法・手動入力もご利用いただけます。";
            return;
        }

        var question = IntakeQuestion ?? "";
        var theme = IntakeThemeText;
        var displayName = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();

        CastRequest request;
        if (method == CastMethod.Manual)
        {
            // Any mode string other than the six-line one takes the
            // hexagram-number-plus-changing-line path.
            if (ManualInputMode == "六爻入力")
            {
                // Values are looked up by Position 1 through 6, so the order of the ManualLines
                // collection does not matter.
                LineValue[] lines = [.. Enumerable.Range(1, 6).Select(p => (LineValue)ManualLines.First(e => e.Position == p).SelectedValue)];
                request = new CastRequest(method, question, theme, null, lines, null, null);
            }
            else
            {
                // Non-numeric text fails TryParse and is rejected the same way as an out-of-range
                // number such as 65.
                if (!int.TryParse(ManualRyakuzeiHexagramNoText, out var hexagramNo) || hexagramNo < 1 || hexagramNo > 64)
                {
                    StatusMessage = "略筮式入力: 本卦の番号は1〜64で指定してください。";
                    return;
                }

                if (!int.TryParse(ManualRyakuzeiChangingLineText, out var changingLine) || changingLine < 1 || changingLine > 6)
                {
                    StatusMessage = "略筮式入力: 変爻の爻位は1〜6で指定してください。";
                    return;
                }

                request = new CastRequest(method, question, theme, null, null, hexagramNo, changingLine);
            }
        }
        else
        {
            // Non-manual methods pass no seed, lines or hexagram number, leaving the cast entirely
            // to the engine.
            request = new CastRequest(method, question, theme, null, null, null, null);
        }

        try
        {
            // If the engine throws, nothing is applied and the screen stays where it is; only on
            // success does the view switch to the chart. The status is set first so that a failed
            // session save can replace it.
            var cast = _engine.Cast(request);
            StatusMessage = "立筮を実行しました。";
            ApplyCastResult(cast, displayName, question, theme, true);
            SelectedScreen = AppScreen.Chart;
        }
        catch (Exception ex)
        {
            StatusMessage = "立筮でエラーが発生しました: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Redraw()
    {
        // Recasting a manual entry would only repeat the same input, so Redraw refuses and points
        // the user to the input fields.
        if (ParseCastMethod(SelectedCastMethodLabel) == CastMethod.Manual)
        {
            StatusMessage = "手動入力モードでは「引き直し」は使えません。入力欄を書き換えて再度立筮してください。";
            return;
        }

        ExecuteCast();
    }

    /// <summary>指定したシードで立筮をやり直し、結果を画面へ反映する（セッションは保存しない）。</summary>
    public void RecomputeReadingWithSeed(long seed)
    {
        var method = ParseCastMethod(SelectedCastMethodLabel);
        if (method == CastMethod.Manual)
        {
            // Manual mode has no seed to replay, so the request is ignored without a message.
            return;
        }

        var displayName = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
        var request = new CastRequest(method, IntakeQuestion, IntakeThemeText, seed, null, null, null);
        try
        {
            var cast = _engine.Cast(request);
            // Passes false so a seed replay updates the screen but never writes a customer
            // session.
            ApplyCastResult(cast, displayName, IntakeQuestion ?? "", IntakeThemeText, false);
        }
        catch (Exception ex)
        {
            StatusMessage = "立筮でエラーが発生しました: " + ex.Message;
        }
    }

    private void ApplyCastResult(CastResult cast, string displayName, string question, string theme, bool saveSession = true)
    {
        var subject = new ReadingSubject(displayName, question, theme);
        // The changing-line rule comes from the ruleset selected at cast time.
        var reading = _engine.Derive(subject, cast, CurrentRuleset.ChangingLineRuleSet, CurrentRuleset.UseQianKunSpecialLines);
        LastReading = reading;
        var text = _readingTextGenerator.Generate(reading, theme);
        PreviewText = ApplyTrialTextCap(text);
        ReadingEditorText = PreviewText;
        // The key records the inputs behind the text now in the editor; RegenerateReadingText
        // compares against it to decide whether user edits may be overwritten.
        _readingSubjectKey = MakeReadingSubjectKey(displayName, question, theme, cast.Method, cast.Seed);
        // A cast without a seed sets Seed to 0.
        Seed = cast.Seed.GetValueOrDefault();

        if (saveSession && SelectedCustomer is not null)
        {
            try
            {
                // The session stores the generated text without the trial footer.
                SaveReadingSession(reading, cast, text);
            }
            catch (Exception ex)
            {
                StatusMessage = "鑑定履歴の保存に失敗しました: " + ex.Message;
            }
        }

        RefreshCompanionPanels(reading);
    }

    private void RefreshCompanionPanels(HexagramReading reading)
    {
        var customerId = SelectedCustomer?.CustomerId ?? "";
        // The editor text is used so that user edits reach the panels; the preview text is the
        // fallback when the editor text is null.
        var text = ReadingEditorText ?? PreviewText;
        LiveCockpit.SetChart(reading, customerId, text);
        MailReadingPack.SetChart(reading, customerId);
        // The premium analysis of the primary hexagram is computed only for the Premium edition;
        // other editions pass null.
        var analysis = AppEdition.IsPremium ? _engine.Analyze(reading.Primary) : null;
        Presentation.SetChart(reading, analysis, customerId, text);
    }

    /// <summary>
    /// Fields are joined with pipes, and a null seed renders as nothing, e.g.
    /// "ご相談者|Q|T|Coin|" for a seedless cast.
    /// </summary>
    private static string MakeReadingSubjectKey(string displayName, string question, string theme, CastMethod method, long? seed) =>
        $"{displayName}|{question}|{theme}|{method}|{seed}";

    private string ApplyTrialTextCap(string text)
    {
        // Only a trial with non-empty text gets the footer appended; otherwise the text is
        // returned unchanged.
        if (!IsTrial || string.IsNullOrEmpty(text))
        {
            return text;
        }

        return text + TrialTextFooterNotice;
    }

    private void RegenerateReadingText()
    {
        if (LastReading is null)
        {
            return;
        }

        try
        {
            var displayName = string.IsNullOrWhiteSpace(IntakeDisplayName) ? "ご相談者" : IntakeDisplayName.Trim();
            // The cast and derived hexagrams are kept, and only the subject is rebuilt from the
            // current intake fields.
            var reading = LastReading with { Subject = new ReadingSubject(displayName, IntakeQuestion ?? "", IntakeThemeText) };
            // Assigning through the setter refreshes the chart and passes the current theme to the
            // library.
            LastReading = reading;
            var text = _readingTextGenerator.Generate(reading, IntakeThemeText);
            PreviewText = ApplyTrialTextCap(text);
            var key = MakeReadingSubjectKey(displayName, IntakeQuestion ?? "", IntakeThemeText, reading.Cast.Method, reading.Cast.Seed);
            // The editor is overwritten only when it is empty or when any input in the key has
            // changed. If display name, question, theme, method and seed all match the previous
            // key, the user's edits are kept.
            if (string.IsNullOrEmpty(ReadingEditorText) || key != _readingSubjectKey)
            {
                ReadingEditorText = PreviewText;
            }

            _readingSubjectKey = key;
            RefreshCompanionPanels(reading);
        }
        catch
        {
        }
    }
}
