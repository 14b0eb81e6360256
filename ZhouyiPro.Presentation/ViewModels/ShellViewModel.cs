/*
 * Holds the state of the diviner's main window: intake form fields, casting and manual-entry
 * options, the last reading and compatibility results, rendered SVG strings, print preview pages,
 * fortune texts, and the customer, group, appointment and revenue collections. The constructor
 * stores the injected engine, text generators and use cases, and passes the common services to the
 * base class. It builds child view models that share some of the same service instances, then
 * seeds six manual line entries. It then runs a fixed startup sequence ending in screen routing
 * and navigation sync. The edition kind and trial state decide the product name, and AI access
 * depends on activation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FortuneKit.Application.Operations;
using FortuneKit.Presentation.Services;
using FortuneKit.Application.Customers;
using FortuneKit.Presentation.ViewModels;
using FortuneKit.Diagnostics;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Licensing;
using ZhouyiPro.Core.Domain;
using ZhouyiPro.Text;
using System.Text.Json;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Presentation.Models;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Rulesets;

namespace ZhouyiPro.Presentation.ViewModels;

/// <summary>
/// 画面の状態。
/// </summary>
public partial class ShellViewModel : FortuneShellViewModelBase
{
    /// <summary>
    /// Being a const, the value 5 is compiled into every caller that reads it, so changing it
    /// requires rebuilding those callers as well.
    /// </summary>
    public const int TrialCustomerLimit = 5;

    private readonly IZhouyiEngine _engine;
    private readonly IHexagramMasterProvider _master;
    private readonly IRulesetCatalog _rulesetCatalog;
    private readonly IUserRulesetStore _userRulesetStore;
    private readonly FortuneKit.Application.Operations.PolishReadingTextUseCase _polishText;
    private readonly FortuneKit.Application.Customers.InitializeCustomerStoreUseCase _initializeCustomerStore;
    private readonly FortuneKit.Application.Customers.SearchCustomersUseCase _searchCustomers;
    private readonly FortuneKit.Application.Customers.CreateCustomerUseCase _createCustomer;
    private readonly FortuneKit.Application.Customers.CreateReadingSessionUseCase _createReadingSession;
    private readonly FortuneKit.Application.Customers.ListReadingSessionsUseCase _listReadingSessions;
    private readonly FortuneKit.Application.Practice.InitializePracticeStoreUseCase _initializePractice;
    private readonly FortuneKit.Application.Practice.CreateAppointmentUseCase _createAppointment;
    private readonly FortuneKit.Application.Practice.ListAppointmentsUseCase _listAppointments;
    private readonly FortuneKit.Application.Practice.GetRevenueSummaryUseCase _getRevenue;
    private readonly FortuneKit.Application.Practice.GetMonthlyRevenueUseCase _getMonthlyRevenue;
    private readonly ZhouyiPro.Application.Readings.IZhouyiReadingTextGenerator _readingTextGenerator;
    private readonly ZhouyiPro.Application.Readings.IZhouyiFortuneTextGenerator _fortuneTextGenerator;
    private readonly ZhouyiPro.Application.Readings.ICompatibilityReadingTextGenerator _compatibilityTextGenerator;
    private readonly ZhouyiPro.Application.Readings.IZhouyiCompleteReportTextGenerator _completeReportTextGenerator;
    private readonly FortuneKit.Application.Operations.ExportPdfReportUseCase _exportPdf;
    private readonly FortuneKit.Application.Operations.IReadingReportPreviewer _previewer;
    private readonly DeleteCustomerUseCase _deleteCustomer;
    private readonly IConfirmationDialog _confirmationDialog;

    /// <summary>
    /// These three start as null and the constructor never sets them, so any member that reads them
    /// must handle null before a first reading or compatibility result exists.
    /// </summary>
    private HexagramReading? _lastReading;
    private ZhouyiCompatibilityResult? _lastCompatibility;
    private string? _readingSubjectKey;

    /// <summary>プレゼンテーションモード（客前モード）の状態管理。</summary>
    public PresentationModeViewModel Presentation { get; } = new();

    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property
    /// with change notification, such as SelectedScreen here; that is why the class must stay
    /// partial.
    /// </summary>
    [ObservableProperty] private AppScreen _selectedScreen;
    [ObservableProperty] private NavItem? _selectedNavItem;
    /// <summary>
    /// Private flag, false at construction; it is not observable, so bindings never see its
    /// changes.
    /// </summary>
    private bool _isSyncingNav;

    // ── 顧客管理 ──
    [ObservableProperty] private CustomerListItem? _selectedCustomer;
    public ObservableCollection<CustomerListItem> Customers { get; } = new();
    public ObservableCollection<SelectableMember> GroupMembers { get; } = new();
    public ObservableCollection<GroupPairRow> GroupPairs { get; } = new();

    /// <summary>
    /// Sample intake values fill the form on first launch; the default theme and gender strings
    /// appear in ReadingThemeOptions and GenderOptions, so the pickers start on a valid choice.
    /// </summary>
    [ObservableProperty] private string _intakeDisplayName = "佐藤 花子";
    [ObservableProperty] private string _intakeQuestion = "今の仕事の進め方について、どうすればよいでしょうか。";
    [ObservableProperty] private string _intakeThemeText = "総合";
    [ObservableProperty] private string _intakeGenderText = "不明";
    /// <summary>
    /// The birth date is kept as free text in yyyy/MM/dd form, so it has to be parsed before use
    /// and may hold something unparseable.
    /// </summary>
    [ObservableProperty] private string _intakeBirthDateText = "1990/01/01";
    /// <summary>
    /// The long defaults to 0 because no initializer is given.
    /// </summary>
    [ObservableProperty] private long _seed;

    public IReadOnlyList<string> GenderOptions { get; } = ["男", "女", "不明"];
    public IReadOnlyList<string> ReadingThemeOptions { get; } =
        ["総合", "恋愛・結婚", "仕事・転職", "対人", "金運", "健康"];

    // ── ルールセット（作法束）の切替 ──
    [ObservableProperty] private string _selectedRulesetId = "STANDARD_COIN";

    /// <summary>立筮法。</summary>
    [ObservableProperty] private string _selectedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Coin);

    /// <summary>
    /// Built once from every CastMethod value in declaration order through ZhouyiCodes.Label. The
    /// default SelectedCastMethodLabel uses the same Label call, so it always matches one of these
    /// options, and a new enum value appears here without further edits.
    /// </summary>
    public IReadOnlyList<string> CastMethodOptions { get; } =
        Enum.GetValues<CastMethod>().Select(ZhouyiCodes.Label).ToArray();

    /// <summary>手動入力モード（六爻入力 / 略筮式入力）。</summary>
    [ObservableProperty] private string _manualInputMode = "六爻入力";

    /// <summary>略筮式入力で使用する本卦番号（1–64）。</summary>
    [ObservableProperty] private string _manualRyakuzeiHexagramNoText = "1";

    /// <summary>略筮式入力で変爻とする爻（1–6）。</summary>
    [ObservableProperty] private string _manualRyakuzeiChangingLineText = "1";

    /// <summary>
    /// ManualInputMode starts on the first entry. The two labels are plain strings, so any code
    /// comparing the mode must use exactly these texts.
    /// </summary>
    public IReadOnlyList<string> ManualInputModeOptions { get; } = ["六爻入力", "略筮式入力"];
    /// <summary>
    /// These are the four traditional line values: 6 is old yin and 9 is old yang (both changing),
    /// while 7 is young yang and 8 is young yin. Each ManualLines entry starts at 7, which is in
    /// this list.
    /// </summary>
    public IReadOnlyList<int> LineValueOptions { get; } = [6, 7, 8, 9];
    public ObservableCollection<HexagramSummaryRow> FiveHexagrams { get; } = new();
    public ObservableCollection<LineTextRow> PrimaryLineTexts { get; } = new();
    public ObservableCollection<LinePositionRow> LinePositionRows { get; } = new();
    /// <summary>
    /// Each preview page is held as a separate byte array, and every Add raises its own
    /// collection-changed notification.
    /// </summary>
    public ObservableCollection<byte[]> PreviewPages { get; } = new();

    /// <summary>印刷プレビューの種類。</summary>
    private string _previewKind = "standard";
    private bool _redrawPreviewWhenDone;

    /// <summary>
    /// These three SVG markup strings stay empty until a chart is rendered, so views bound to them
    /// have nothing to draw at start.
    /// </summary>
    [ObservableProperty] private string _hexagramBoardSvg = "";
    [ObservableProperty] private string _linePositionSvg = "";
    [ObservableProperty] private string _fiveHexagramMapSvg = "";
    [ObservableProperty] private string _chartHeaderLine = "立筮を実行すると、ここに卦象盤が表示されます。";
    [ObservableProperty] private string _changingSummaryText = "";
    [ObservableProperty] private string _castSignatureText = "";
    [ObservableProperty] private string? _previewText;
    [ObservableProperty] private string? _readingEditorText;
    /// <summary>
    /// The text begins with two newlines and a rule line so that, appended to a reading, it forms
    /// its own block rather than joining the last paragraph.
    /// </summary>
    private const string TrialTextFooterNotice = "\n\n────────\n※体験版では、三枚銅貨法による立筮と鑑定文の閲覧までをお試しいただけます。本筮法・略筮法などその他の立筮法・手動入力・PDF鑑定書・相性鑑定・顧客管理は製品版の機能です。";
    [ObservableProperty] private bool _isPreviewBusy;
    [ObservableProperty] private string? _previewStatus;
    /// <summary>
    /// This label is fixed text, unlike the cast-method labels that come from ZhouyiCodes.
    /// </summary>
    private const string CompatibilityRuleSetLabel = "相性筮（1対1相性鑑定）";
    [ObservableProperty] private string? _jsonExportStatus;

    /// <summary>
    /// The year and month are read once from the local clock when the view model is constructed,
    /// and are not refreshed if the app stays open across a month boundary.
    /// </summary>
    [ObservableProperty] private int _fortuneYear = DateTime.Now.Year;
    [ObservableProperty] private int _fortuneMonth = DateTime.Now.Month;
    [ObservableProperty] private string _annualFortuneText = "顧客を選び「年運を計算」を押してください。";
    [ObservableProperty] private string _monthlyFortuneText = "顧客を選び「月運を計算」を押してください。";
    [ObservableProperty] private string _dailyFortuneText = "「今日の一卦」を押してください。";
    [ObservableProperty] private string _monthlyFortuneChartSvg = "";
    [ObservableProperty] private string _monthlyHexagramBandSvg = "";

    // ── ルールセット・オーナー編集 ──
    [ObservableProperty] private string _userDefinedCastMethodLabel = ZhouyiCodes.Label(CastMethod.Coin);
    /// <summary>
    /// The owner-edit defaults use the same Label calls as the option lists, so each picker starts
    /// on a valid entry.
    /// </summary>
    [ObservableProperty] private string _userDefinedChangingRuleLabel = ZhouyiCodes.Label(ChangingLineRuleSet.ZhuXi);
    [ObservableProperty] private bool _userDefinedUseQianKun = true;
    [ObservableProperty] private bool _userDefinedShowAllFive = true;

    /// <summary>
    /// Built the same way as CastMethodOptions, from every ChangingLineRuleSet value in declaration
    /// order.
    /// </summary>
    public IReadOnlyList<string> ChangingRuleOptions { get; } =
        Enum.GetValues<ChangingLineRuleSet>().Select(ZhouyiCodes.Label).ToArray();

    /// <summary>頒布版マスターの整合性サマリ。</summary>
    public IReadOnlyList<MasterRow> MasterRows { get; } = MasterCatalog.BuildMasterRows();
    /// <summary>
    /// MasterRows and GlossaryRows are fetched once from the static MasterCatalog at construction
    /// and exposed as read-only lists.
    /// </summary>
    public IReadOnlyList<GlossaryEntry> GlossaryRows { get; } = MasterCatalog.Glossary;
    [ObservableProperty] private string _masterIntegritySummary = "";
    public ObservableCollection<CompatibilityThemeRow> CompatibilityThemes { get; } = new();
    public ObservableCollection<RulesetAxisRow> RulesetComparisonRows { get; } = new();

    // ── 相性鑑定 ──
    [ObservableProperty] private CustomerListItem? _selectedCompatibilityCustomerB;
    [ObservableProperty] private string _compatibilitySummary = "ご本人＝鑑定入力、相手を顧客から選び「相性鑑定」を押してください。";
    [ObservableProperty] private string _groupSummary = "メンバーを2名以上選び「グループ相性を計算」を押してください。";
    /// <summary>
    /// The row type comes from the practice use cases and is shown directly, with no wrapper model.
    /// </summary>
    public ObservableCollection<FortuneKit.Application.Practice.MonthlyRevenueDto> MonthlyRevenue { get; } = new();
    public ObservableCollection<CustomerAlert> BirthdayAlerts { get; } = new();
    public ObservableCollection<ReadingSessionRow> ReadingHistory { get; } = new();

    /// <summary>月次運勢グリッド（小吉も明示・一覧俯瞰）。</summary>
    public ObservableCollection<MonthlyFortuneRow> MonthlyOverview { get; } = new();

    [ObservableProperty] private string _compatibilitySvg = "";

    // ── 予約・売上 ──
    [ObservableProperty] private string _alertSummary = "顧客の誕生日が近い方を表示します。";
    [ObservableProperty] private string _newAppointmentName = "";
    /// <summary>
    /// In a custom format string, "/" is replaced by the current culture's date separator and ":"
    /// by its time separator, so the default text follows the machine's regional settings.
    /// </summary>
    [ObservableProperty] private string _newAppointmentDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
    /// <summary>
    /// The fee is kept as text, for example "5000", so it must be parsed as a number before an
    /// appointment is created.
    /// </summary>
    [ObservableProperty] private string _newAppointmentFee = "5000";
    [ObservableProperty] private string _newAppointmentTheme = "総合";
    [ObservableProperty] private string _revenueSummaryText = "予約 0 件 / 今月売上 0 円";
    [ObservableProperty] private string _quickLookupInput = "1";
    /// <summary>
    /// The prompt states the two accepted inputs: a King Wen number from 1 to 64, or six yin-yang
    /// digits such as 111111.
    /// </summary>
    [ObservableProperty] private string _quickLookupResult = "King Wen番号（1〜64）、または6桁の陰陽（例: 111111）を入力して検索してください。";

    protected override string DocumentsFolderName => "ZhouyiPro";
    /// <summary>
    /// The default practitioner profile comes from ZhouyiBranding rather than from the base class.
    /// </summary>
    protected override PractitionerProfile DefaultProfile => ZhouyiPro.Application.Operations.ZhouyiBranding.DefaultProfile;

    public override string AssistantIntroText =>
        "アプリの使い方や、周易の用語、表示中の卦についてお答えします。回答はこのPC内のAIが生成し、外部送信はありません。占いの最終的な判断は立筮結果（卦）が正です。";

    public override string AssistantInputPlaceholder =>
        "質問を入力（例：互卦って何？／PDFの保存先を変えたい）";

    /// <summary>
    /// The base class receives these three tags as seeds for generated social posts.
    /// </summary>
    protected override IReadOnlyList<string> SocialPostHashtagSeeds { get; } = ["易占", "周易", "占い"];

    /// <summary>
    /// The first eleven services go straight to the base class. The Zhouyi engine, master data,
    /// rulesets, text generators, report, customer and practice services are kept here, and the
    /// cockpit, mail and layout stores are used only to build child view models.
    /// </summary>
    public ShellViewModel(
        FortuneKit.Diagnostics.RunFirstDiagnosticsUseCase runDiagnostics,
        FortuneKit.Application.Startup.GetStartupRouteUseCase getStartupRoute,
        IAppStateStore appState,
        FortuneKit.Licensing.CreateManualActivationRequestUseCase createManualActivation,
        FortuneKit.Licensing.GetLicenseStatusUseCase getLicenseStatus,
        FortuneKit.Licensing.ActivateLicenseUseCase activateLicense,
        FortuneKit.Presentation.Services.ISaveLocationPicker saveLocationPicker,
        FortuneKit.Application.Operations.AskAiAssistantUseCase askAiAssistant,
        FortuneKit.Application.Operations.CreateBackupUseCase createBackup,
        FortuneKit.Application.Operations.IPractitionerProfileStore profileStore,
        FortuneKit.Application.Operations.GenerateSocialPostUseCase generateSocialPost,
        ZhouyiPro.Core.Services.IZhouyiEngine engine,
        ZhouyiPro.Core.Services.IHexagramMasterProvider master,
        ZhouyiPro.Rulesets.IRulesetCatalog rulesetCatalog,
        ZhouyiPro.Rulesets.IUserRulesetStore userRulesetStore,
        ZhouyiPro.Application.Readings.IZhouyiReadingTextGenerator readingTextGenerator,
        ZhouyiPro.Application.Readings.IZhouyiFortuneTextGenerator fortuneTextGenerator,
        ZhouyiPro.Application.Readings.ICompatibilityReadingTextGenerator compatibilityTextGenerator,
        ZhouyiPro.Application.Readings.IZhouyiCompleteReportTextGenerator completeReportTextGenerator,
        ZhouyiPro.Application.Operations.IReportLayoutStore reportLayoutStore,
        FortuneKit.Application.Operations.ExportPdfReportUseCase exportPdf,
        FortuneKit.Application.Operations.IReadingReportPreviewer previewer,
        FortuneKit.Application.Customers.DeleteCustomerUseCase deleteCustomer,
        FortuneKit.Presentation.Services.IConfirmationDialog confirmationDialog,
        FortuneKit.Application.Operations.PolishReadingTextUseCase polishText,
        FortuneKit.Application.Customers.InitializeCustomerStoreUseCase initializeCustomerStore,
        FortuneKit.Application.Customers.SearchCustomersUseCase searchCustomers,
        FortuneKit.Application.Customers.CreateCustomerUseCase createCustomer,
        FortuneKit.Application.Customers.CreateReadingSessionUseCase createReadingSession,
        FortuneKit.Application.Customers.ListReadingSessionsUseCase listReadingSessions,
        FortuneKit.Application.Practice.InitializePracticeStoreUseCase initializePractice,
        FortuneKit.Application.Practice.CreateAppointmentUseCase createAppointment,
        FortuneKit.Application.Practice.ListAppointmentsUseCase listAppointments,
        FortuneKit.Application.Practice.GetRevenueSummaryUseCase getRevenue,
        FortuneKit.Application.Practice.GetMonthlyRevenueUseCase getMonthlyRevenue,
        ZhouyiPro.Application.Operations.ICockpitNoteStore cockpitNoteStore,
        ZhouyiPro.Application.Operations.IMailTemplateStore mailTemplateStore,
        ZhouyiPro.Application.Operations.IMailReadingPdfExporter mailReadingPdfExporter)
        : base(runDiagnostics, getStartupRoute, appState, createManualActivation, getLicenseStatus, activateLicense, saveLocationPicker, askAiAssistant, createBackup, profileStore, generateSocialPost)
    {
        _engine = engine;
        _master = master;
        _rulesetCatalog = rulesetCatalog;
        _userRulesetStore = userRulesetStore;
        _readingTextGenerator = readingTextGenerator;
        _fortuneTextGenerator = fortuneTextGenerator;
        _compatibilityTextGenerator = compatibilityTextGenerator;
        _completeReportTextGenerator = completeReportTextGenerator;
        _exportPdf = exportPdf;
        _previewer = previewer;
        _deleteCustomer = deleteCustomer;
        _confirmationDialog = confirmationDialog;
        _polishText = polishText;
        _initializeCustomerStore = initializeCustomerStore;
        _searchCustomers = searchCustomers;
        _createCustomer = createCustomer;
        _createReadingSession = createReadingSession;
        _listReadingSessions = listReadingSessions;
        _initializePractice = initializePractice;
        _createAppointment = createAppointment;
        _listAppointments = listAppointments;
        _getRevenue = getRevenue;
        _getMonthlyRevenue = getMonthlyRevenue;

        // The child view models are created before LoadBranding and share the same master, engine,
        // generator, confirmation dialog and profile store instances as the shell, so state held
        // in those services is common to all of them.
        Dictionary = new DictionaryViewModel(master);
        ReportStudio = new ReportStudioViewModel(reportLayoutStore);
        Library = new LibraryViewerViewModel(master);
        DailyHexagram = new DailyHexagramViewModel(engine, fortuneTextGenerator);
        LiveCockpit = new LiveCockpitViewModel(cockpitNoteStore, confirmationDialog);
        MailReadingPack = new MailReadingPackViewModel(readingTextGenerator, mailTemplateStore, mailReadingPdfExporter, profileStore);
        LoadBranding();

        // NavItems starts empty here, while the edition-specific list is built immediately.
        NavItems = new ObservableCollection<NavItem>();
        EditionNavItems = BuildEditionNavItems();
        Appointments = new ObservableCollection<AppointmentDto>();

        // Entries run from position 6 (top line) down to 1 (bottom line), so a list bound to them
        // shows the top line first as a hexagram is drawn. Every line starts at 7.
        ManualLines = new ObservableCollection<ManualLineEntry>
        {
            new(6, "上爻", 7),
            new(5, "五爻", 7),
            new(4, "四爻", 7),
            new(3, "三爻", 7),
            new(2, "二爻", 7),
            new(1, "初爻", 7),
        };

        // These steps run in sequence on the constructing thread: license state is refreshed
        // before trial restrictions are applied, and customers are loaded before one is selected
        // and before birthday alerts are computed.
        RunDiagnostics();
        RefreshLicense();
        ApplyTrialRestrictions();
        LoadPdfSettings();
        RefreshMasterIntegrity();
        RefreshRulesetComparison();
        LoadCustomers();
        // If no customers were loaded, FirstOrDefault yields null and no customer is selected.
        SelectedCustomer = Customers.FirstOrDefault();
        LoadPractice();
        RefreshCustomerAlerts();
        // 初回起動時: 使い方を案内する歓迎メッセージ。
        ChatMessages.Add(new FortuneKit.Presentation.Models.ChatBubble
        {
            IsUser = false,
            IsWelcome = true,
            Text = "こんにちは。このソフトの使い方や、周易の用語（八卦・爻・変爻・本卦/之卦/互卦/錯卦/綜卦・爻位論など）についてお答えします。立筮を実行すると、表示中の卦についてもご質問いただけます。\n例：「PDFの保存先を変えたい」「互卦って何？」「変爻が2つあるときはどう読むの？」",
        });
        // Routing runs before navigation sync so that the highlighted nav item reflects the screen
        // actually chosen at startup.
        RouteToStartScreen();
        SyncNavSelection();
    }

    /// <summary>
    /// Four names are possible, from two editions times trial or not: for example, Premium with a
    /// trial license gives the premium name with the trial suffix.
    /// </summary>
    public override string ProductName => AppEdition.Kind == ZhouyiPro.Presentation.Navigation.FortuneEditionKind.Premium
        ? (IsTrial ? "易占プロプレミアム鑑定ソフト 体験版" : "易占プロプレミアム鑑定ソフト")
        : (IsTrial ? "易占プロ鑑定ソフト 体験版" : "易占プロ鑑定ソフト");
    /// <summary>
    /// Trial use is always allowed in this edition, so a trial license still opens the app, with
    /// restrictions applied by ApplyTrialRestrictions.
    /// </summary>
    protected override bool AllowTrialUsage => true;

    /// <summary>AI はライセンス認証済みの場合のみ有効。</summary>
    protected override bool IsAiEnabledForUser => IsActivated;

    /// <summary>
    /// These two read-only pass-throughs expose the base trial flag and the edition kind for
    /// binding; they raise no change notification of their own.
    /// </summary>
    public bool IsTrialEdition => IsTrial;
    public bool IsPremiumEdition => AppEdition.IsPremium;
}
