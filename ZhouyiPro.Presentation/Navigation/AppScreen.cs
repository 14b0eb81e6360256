/*
 * Lists every navigable screen. Values are numbered from zero in declaration order, so inserting
 * or reordering members changes each member's underlying integer.
 */
namespace ZhouyiPro.Presentation.Navigation;

public enum AppScreen
{
    FirstRun,
    Activation,
    Dashboard,
    Customers,
    Intake,
    Chart,
    Details,
    Fortune,
    Comparison,
    Compatibility,
    Group,
    Editor,
    Pdf,
    ReportStudio,
    Practice,
    Dictionary,
    LibraryViewer,
    DailyHexagram,
    LiveCockpit,
    MailReadingPack,
    PresentationMode,
    Tools,
    RulesetSettings,
    Master,
    Settings,
    Ai,
}
