/*
 * Hosts the app shell. The window takes ShellViewModel as its DataContext, listens for
 * SelectedScreen changes and swaps the matching view into PageHost. Each view is created on its
 * first visit and cached per AppScreen, so a screen keeps one instance, and its state, for the
 * life of the window. Views get no DataContext of their own here, so they inherit the shell view
 * model through the content host.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using FortuneKit.Wpf;
using FortuneKit.Wpf.Views;
using ZhouyiPro.Desktop.Views;
using ZhouyiPro.Presentation.Navigation;
using ZhouyiPro.Presentation.ViewModels;
using Wpf.Ui.Controls;

namespace ZhouyiPro.Desktop;

public partial class MainWindow : FluentWindow
{
    /// <summary>
    /// Kept so the change handler can read SelectedScreen after each notification.
    /// </summary>
    private readonly ShellViewModel _viewModel;
    /// <summary>
    /// Holds one view per screen for the life of the window; entries are never removed.
    /// </summary>
    private readonly Dictionary<AppScreen, FrameworkElement> _views = new();

    /// <summary>
    /// WPF-UI（FluentWindow など）を使う本番の WPF 版であることを示すプロパティ。
    /// </summary>
    public static bool UsesNativeWpfUi => true;

    /// <summary>
    /// 画面サイズに適応して自動レイアウトすることを示すプロパティ。
    /// コンストラクタで <c>ShellWindowHelpers.SizeToWorkArea</c> を呼んで満たす。
    /// </summary>
    public static bool UsesResponsiveWpfLayout => true;

    public MainWindow(ShellViewModel viewModel)
    {
        // Must run first, because PageHost exists only after InitializeComponent.
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += ViewModelOnPropertyChanged;
        // Shows the initial screen directly, because PropertyChanged fires only on later changes.
        ShowScreen(viewModel.SelectedScreen);

        // ワークエリア（タスクバー等を除いた作業領域）内に収める。
        ShellWindowHelpers.SizeToWorkArea(this);
    }

    /// <summary>
    /// Ignores every property except SelectedScreen; an empty or null PropertyName, often used to
    /// mean "all properties", does not trigger a redraw here.
    /// </summary>
    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ShellViewModel.SelectedScreen))
        {
            ShowScreen(_viewModel.SelectedScreen);
        }
    }

    private void ShowScreen(AppScreen screen)
    {
        // Reassigning a cached view moves the same element back into the host, so form input and
        // scroll state survive navigation.
        PageHost.Content = ResolveView(screen);
    }

    /// <summary>
    /// 各画面のViewをキャッシュして再利用する（一度開いた画面は生成済みのViewを返す）。
    /// </summary>
    private FrameworkElement ResolveView(AppScreen screen)
    {
        // A cache hit returns the existing instance without calling its constructor again.
        if (_views.TryGetValue(screen, out FrameworkElement? existing))
        {
            return existing;
        }

        // An AppScreen value with no case gets a new DashboardView, which is cached under that
        // value, separate from the Dashboard entry.
        FrameworkElement view = screen switch
        {
            AppScreen.FirstRun => new FirstRunView(),
            AppScreen.Activation => new ActivationView(),
            AppScreen.Dashboard => new DashboardView(),
            AppScreen.Customers => new CustomersView(),
            AppScreen.Intake => new IntakeView(),
            AppScreen.Chart => new ChartView(),
            AppScreen.Details => new DetailsView(),
            AppScreen.Fortune => new FortuneView(),
            AppScreen.Comparison => new ComparisonView(),
            AppScreen.Compatibility => new CompatibilityView(),
            AppScreen.Group => new GroupView(),
            AppScreen.Editor => new EditorView(),
            AppScreen.Pdf => new PdfView(),
            AppScreen.ReportStudio => new ReportStudioView(),
            AppScreen.Practice => new PracticeView(),
            AppScreen.Dictionary => new DictionaryView(),
            AppScreen.LibraryViewer => new LibraryViewerView(),
            AppScreen.DailyHexagram => new DailyHexagramView(),
            AppScreen.LiveCockpit => new LiveCockpitView(),
            AppScreen.MailReadingPack => new MailReadingPackView(),
            AppScreen.PresentationMode => new PresentationModeView(),
            AppScreen.Tools => new ToolsView(),
            AppScreen.RulesetSettings => new RulesetSettingsView(),
            AppScreen.Master => new MasterView(),
            AppScreen.Settings => new SettingsView(),
            AppScreen.Ai => new AiView(),
            _ => new DashboardView(),
        };
        // Stored only after construction succeeds, so a view whose constructor throws is tried
        // again on the next visit.
        _views[screen] = view;
        return view;
    }

    /// <summary>
    /// 表示中のメイン画面を幅1600・指定の高さでPNGファイルへ書き出す。
    /// </summary>
    public void RenderToPng(string outputPath, double height = 980)
        => ShellWindowHelpers.RenderToPng(this, outputPath, 1600, height);
}
