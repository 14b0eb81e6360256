/*
 * Wires a ShellViewModel from real services rooted in one temporary folder, so tests follow the
 * app's own paths while each factory stays apart from the others. The constructor sets a
 * per-factory environment variable used to switch the local AI off and turns the premium library
 * on. Dispose disposes the owned database and AI hosts, undoes both settings and deletes the
 * folder. Licences come from the factory's own P-256 key, whose public half is the only one
 * LicenseManager is given.
 */
using System.Security.Cryptography;
using FortuneKit.Application.Customers;
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;
using FortuneKit.Application.Startup;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.LocalAi;
using FortuneKit.Presentation.Services;
using FortuneKit.Security;
using ZhouyiPro.Application.Operations;
using ZhouyiPro.Core.Services;
using ZhouyiPro.Pdf;
using ZhouyiPro.Presentation.ViewModels;
using ZhouyiPro.Rulesets;
using ZhouyiPro.Text;
using ZhouyiPro.Text.Library;

namespace ZhouyiPro.Tests.Presentation;

/// <summary>
/// Builds ShellViewModel from the real services as App.ConfigureServices joins them, with every
/// store in one temporary folder, the test's own licence key pair and the local AI switched off.
/// Shells made by one factory share that folder (database, licence token, app state).
/// </summary>
internal sealed class ShellFactory : IDisposable
{
    /// <summary>
    /// The text the offline polisher appends; tests assert that the editor text ends with it.
    /// </summary>
    public const string Trailer = "本鑑定は周易上の傾向整理としてお読みください。";
    /// <summary>
    /// The reply the chat service gives when the AI is unavailable; tests compare the last chat
    /// message against it.
    /// </summary>
    public const string Unavailable = "このPCでは軽量AIが利用できないため、AIによる回答はできません。";
    /// <summary>
    /// The licence signing key. Create hands its public key to LicenseManager, and Dispose releases
    /// it.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly LicenseService _licenses = new();
    /// <summary>
    /// A random name per factory, so factories never share the switch. It is set to "1" in the
    /// constructor and is also passed, plain and with a suffix, into the host's LocalAiOptions.
    /// </summary>
    private readonly string _aiOff = "ZP_TEST_AI_OFF_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Captured before the constructor changes the global switch, so Dispose can put it back.
    /// </summary>
    private readonly bool _premiumWas = PremiumReadingLibrary.Enabled;
    /// <summary>
    /// Each call to Create adds its database factory and AI host here, so Dispose can release every
    /// shell's resources.
    /// </summary>
    private readonly List<IDisposable> _owned = [];

    public ShellFactory()
    {
        Environment.SetEnvironmentVariable(_aiOff, "1");
        PremiumReadingLibrary.Enabled = true; // as App does for the premium edition
    }

    public string Dir { get; } = TestReadings.TempDir();
    public FakeDialog Dialog { get; } = new();
    public FakePicker Picker { get; } = new();
    /// <summary>
    /// Each access returns a new store object on the same file, so one store reads what another has
    /// saved.
    /// </summary>
    public JsonReportLayoutStore LayoutStore => new(P("report-layout.json"));
    public string P(string name) => Path.Combine(Dir, name);

    public ShellViewModel Create()
    {
        var master = new EmbeddedHexagramMasterProvider();
        var engine = new ZhouyiEngine(master);
        // Only tokens signed with _key can verify, because this is the only public key supplied.
        var licence = new LicenseManager(_licenses, _key.ExportSubjectPublicKeyInfoPem(), P("license-premium.token"));
        var appState = new JsonAppStateStore(P("app-state.json"));
        var rulesets = new JsonUserRulesetStore(P("user-ruleset.json"));
        // Every shell opens the same database file, which is how a second Create sees customers
        // and sessions saved by an earlier shell.
        var db = new SqliteConnectionFactory(new SqliteDataOptions(P("Data/zhouyi-pro.db"), "test-key"));
        var host = new LlamaServerHost(new LocalAiOptions("ZhouyiProTest", _aiOff, _aiOff + "_MODEL", "m.gguf", "http://127.0.0.1:9/", "", 0));
        _owned.AddRange([db, host]);
        var customers = new SqliteCustomerRepository(db);
        var practice = new SqlitePracticeRepository(db);
        // The exporter is given the layout store, so studio edits shape exported reports. The same
        // instance serves both as the use case's exporter and as the shell's preview renderer.
        var pdf = new ZhouyiPdfReportExporter(LayoutStore);
        return new ShellViewModel(
            new RunFirstDiagnosticsUseCase(new DiagnosticsService(new SystemEnvironmentProbe("ZhouyiProTest"))),
            new GetStartupRouteUseCase(appState, new GetLicenseStatusUseCase(licence)), appState,
            new CreateManualActivationRequestUseCase(licence), new GetLicenseStatusUseCase(licence), new ActivateLicenseUseCase(licence),
            Picker, new AskAiAssistantUseCase(new LocalAiChatService(host, Unavailable)),
            new CreateBackupUseCase(new EncryptedBackupService(P("Data/zhouyi-pro.db"), new BackupFormatOptions("ZHOUYI_BACKUP_V1", "ZhouyiProBackup", "zhouyi-pro"))),
            new JsonPractitionerProfileStore(P("practitioner-profile.json"), ZhouyiBranding.DefaultProfile),
            new GenerateSocialPostUseCase(new LlamaServerSocialPostGenerator(host, new OfflineSocialPostComposer())),
            engine, master, new DefaultRulesetCatalog(rulesets), rulesets,
            new ZhouyiReadingTextGenerator(master, engine), new ZhouyiFortuneTextGenerator(master),
            new CompatibilityReadingTextGenerator(), new ZhouyiCompleteReportTextGenerator(master, engine),
            LayoutStore, new ExportPdfReportUseCase(pdf), pdf, new DeleteCustomerUseCase(customers), Dialog,
            new PolishReadingTextUseCase(new LlamaServerTextPolisher(host, "鑑定文を整えてください。", new OfflineTextPolisher(Trailer))),
            new InitializeCustomerStoreUseCase(customers), new SearchCustomersUseCase(customers), new CreateCustomerUseCase(customers),
            new CreateReadingSessionUseCase(customers), new ListReadingSessionsUseCase(customers),
            new InitializePracticeStoreUseCase(practice), new CreateAppointmentUseCase(practice), new ListAppointmentsUseCase(practice),
            new GetRevenueSummaryUseCase(practice), new GetMonthlyRevenueUseCase(practice),
            new JsonCockpitNoteStore(P("cockpit-notes.json")), new JsonMailTemplateStore(P("mail-templates.json")), new ZhouyiPro.Pdf.MailReadingPdfExporter());
    }

    /// <summary>A token for this machine's identity, signed by the given key (the test's own by default).</summary>
    public string Token(ECDsa? key = null) =>
        _licenses.IssueToken("PRO-LICENSE", [LicenseIdentity.ComputeMachineHash(LicenseIdentity.Current)], key ?? _key, "purchase").Compact;

    /// <summary>Activates through the activation screen's command (ActivateLicenseUseCase).</summary>
    public ShellViewModel Activate(ShellViewModel shell)
    {
        // Goes through the same command a user would, so activation also updates the shell's
        // licence state and its current screen.
        shell.ActivationTokenInput = Token();
        shell.ActivateLicenseCommand.Execute(null);
        return shell;
    }

    public ShellViewModel CreateActivated() => Activate(Create());

    public void Dispose()
    {
        // Disposes every shell's database factory and host before the folder holding their files
        // is deleted.
        _owned.ForEach(o => o.Dispose());
        Environment.SetEnvironmentVariable(_aiOff, null);
        // Restores the value captured at construction.
        PremiumReadingLibrary.Enabled = _premiumWas;
        _key.Dispose();
        Directory.Delete(Dir, true);
    }
}

internal sealed class FakeDialog : IConfirmationDialog
{
    /// <summary>
    /// Defaults to yes; tests set it to false to see a confirmation refused.
    /// </summary>
    public bool Answer { get; set; } = true;
    public bool Confirm(string title, string message) => Answer;
}

internal sealed class FakePicker : ISaveLocationPicker
{
    /// <summary>
    /// Null acts as a cancelled pick, and the PDF test expects a cancellation message for it.
    /// </summary>
    public string? Folder { get; set; }
    public string? PickFolder(string title, string? initialFolder) => Folder;
}
