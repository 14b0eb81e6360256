/*
 * Settings of the local AI: the application name (folder under LocalApplicationData), the
 * environment variables that switch AI off or name the model file, and the model to download
 * with its expected size and SHA-256. Also resolves the model path and the off switch.
 */
namespace FortuneKit.LocalAi;

/// <summary>ローカルAI（llama-server と GGUF モデル）の設定。</summary>
public sealed record LocalAiOptions(
    string AppName,
    string DisableEnvironmentVariable,
    string ModelPathEnvironmentVariable,
    string ModelFileName,
    string ModelDownloadUrl,
    string ModelSha256,
    long ExpectedModelBytes)
{
    /// <summary>The model path variable when set, else LocalApplicationData\AppName\Models\ModelFileName.</summary>
    internal string ResolveModelPath()
    {
        string? explicitPath = Environment.GetEnvironmentVariable(ModelPathEnvironmentVariable);
        return string.IsNullOrWhiteSpace(explicitPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName, "Models", ModelFileName)
            : explicitPath.Trim();
    }

    /// <summary>AI is off when the disable variable holds any value other than blank, "0" or "false".</summary>
    public bool IsDisabled()
    {
        string? value = Environment.GetEnvironmentVariable(DisableEnvironmentVariable)?.Trim();
        return !string.IsNullOrEmpty(value) && value != "0" && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
    }
}
