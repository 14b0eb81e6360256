/*
 * Tests two start-up rules. The first is the AI mode recommended from memory and free disk, where
 * a fixed probe supplies the facts. The second is the start route chosen from the saved first-run
 * flag, the trial flag and a real ECDSA-signed licence kept in a per-test temp folder.
 */
using System.Security.Cryptography;
using FortuneKit.Application.Startup;
using FortuneKit.Diagnostics;
using FortuneKit.Licensing;
using FortuneKit.Presentation.Services;

namespace ZhouyiPro.Tests.Presentation;

/// <summary>The rules under the shell's start-up: the AI recommendation and the start route.</summary>
public sealed class ShellServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp folder, and
    /// Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _dir = TestReadings.TempDir();

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed class FixedProbe(long memoryGb, long freeGb) : IEnvironmentProbe
    {
        /// <summary>
        /// Shifting by 30 turns gigabytes into bytes, so 8 becomes 8 &lt;&lt; 30 = 8,589,934,592.
        /// </summary>
        public EnvironmentFacts Probe() => new("OS", ".NET", 4, memoryGb << 30, "data", freeGb << 30, false);
    }

    /// <summary>
    /// With 8 GB of memory and 20 GB free the local AI mode is recommended; dropping either memory
    /// to 2 GB or free disk to 1 GB gives offline mode. The report's text lines must also name the
    /// chosen mode.
    /// </summary>
    [Theory]
    [InlineData(8, 20, DiagnosticsService.LocalAiMode)]
    [InlineData(2, 20, DiagnosticsService.OfflineMode)]
    [InlineData(8, 1, DiagnosticsService.OfflineMode)]
    public void AiModeIsRecommendedFromMemoryAndDisk(long memoryGb, long freeGb, string mode)
    {
        var report = new RunFirstDiagnosticsUseCase(new DiagnosticsService(new FixedProbe(memoryGb, freeGb))).Execute();
        Assert.Equal(mode, report.RecommendedAiMode);
        Assert.Contains(report.Lines, l => l.Contains(mode));
    }

    /// <summary>
    /// An unfinished first run wins over everything else. After it, Main needs either the trial
    /// flag or an activated licence, and without both the route is Activation.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, StartupRoute.FirstRun)]
    [InlineData(true, false, false, StartupRoute.Activation)]
    [InlineData(true, true, false, StartupRoute.Main)]
    [InlineData(true, false, true, StartupRoute.Main)]
    public void StartRouteFollowsFirstRunTrialPolicyAndLicence(bool firstRunDone, bool allowTrial, bool activated, StartupRoute route)
    {
        var state = new JsonAppStateStore(Path.Combine(_dir, "app-state.json"));
        state.Save(new AppStateData(FirstRunCompleted: firstRunDone));
        // A fresh P-256 key per test signs the token, and its public PEM goes to the manager, so
        // only tokens from this key are issued here.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var service = new LicenseService();
        var manager = new LicenseManager(service, key.ExportSubjectPublicKeyInfoPem(), Path.Combine(_dir, "token"));
        if (activated) manager.Activate(service.IssueToken("PRO-LICENSE", [], key, "batch").Compact);

        Assert.Equal(route, new GetStartupRouteUseCase(state, new GetLicenseStatusUseCase(manager)).Execute(allowTrial));
    }
}
