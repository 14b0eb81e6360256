/*
 * First-run diagnostics: the probe reads a few facts of this PC (OS, .NET, cores, memory, the data
 * folder's free disk, AVX2), the service turns them into display lines and recommends whether the
 * local AI or the offline fallbacks should be used, and the use case runs it for the shell.
 */
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace FortuneKit.Diagnostics;

/// <summary>診断に使う、この PC の事実。</summary>
public sealed record EnvironmentFacts(
    string OsDescription,
    string FrameworkDescription,
    int ProcessorCount,
    long TotalMemoryBytes,
    string DataFolder,
    long FreeDiskBytes,
    bool Avx2);

/// <summary>PC の事実を読む。</summary>
public interface IEnvironmentProbe
{
    EnvironmentFacts Probe();
}

/// <summary>実際の PC を読む。データフォルダは LocalApplicationData\appName。</summary>
public sealed class SystemEnvironmentProbe(string appName) : IEnvironmentProbe
{
    public EnvironmentFacts Probe()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
        return new EnvironmentFacts(RuntimeInformation.OSDescription, RuntimeInformation.FrameworkDescription,
            Environment.ProcessorCount, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, folder, drive.AvailableFreeSpace, Avx2.IsSupported);
    }
}

/// <summary>診断の結果（表示行と、推奨する AI の使い方）。</summary>
public sealed record DiagnosticsReport(IReadOnlyList<string> Lines, string RecommendedAiMode);

/// <summary>環境診断。</summary>
public interface IDiagnosticsService
{
    DiagnosticsReport Run();
}

/// <summary>
/// 軽量モデル（約1.1GB）をメモリに載せて動かせる PC（メモリ 4GB 以上・空き容量 2GB 以上）ではローカルAIを、
/// それ以外ではオフラインの整形・下書きを勧める。
/// </summary>
public sealed class DiagnosticsService(IEnvironmentProbe probe) : IDiagnosticsService
{
    public const string LocalAiMode = "ローカルAI（軽量モデル）";
    public const string OfflineMode = "オフライン（AIを使わない整形・下書き）";
    private const double GB = 1024d * 1024 * 1024;

    public DiagnosticsReport Run()
    {
        var f = probe.Probe();
        var mode = f.TotalMemoryBytes >= 4 * GB && f.FreeDiskBytes >= 2 * GB ? LocalAiMode : OfflineMode;
        return new DiagnosticsReport(
        [
            $"OS: {f.OsDescription}",
            $".NET: {f.FrameworkDescription}",
            $"CPU: {f.ProcessorCount} コア（AVX2: {(f.Avx2 ? "あり" : "なし")}）",
            $"メモリ: {f.TotalMemoryBytes / GB:0.0} GB",
            $"データフォルダ: {f.DataFolder}（空き {f.FreeDiskBytes / GB:0.0} GB）",
            $"推奨するAIの使い方: {mode}",
        ], mode);
    }
}

/// <summary>初回起動時の自動診断。</summary>
public sealed class RunFirstDiagnosticsUseCase(IDiagnosticsService diagnostics)
{
    public DiagnosticsReport Execute() => diagnostics.Run();
}
