/*
 * Downloads the local AI model: the options' URL is fetched into "<target>.part", its size and
 * SHA-256 are checked against the options, and only a matching file is moved to TargetPath.
 * A partial or wrong file is removed, so a broken download never looks like a model.
 */
using System.Security.Cryptography;

namespace FortuneKit.LocalAi;

/// <summary>GGUF モデルの取得と配置確認。</summary>
public sealed class LocalModelDownloader(LocalAiOptions options)
{
    /// <summary>Where the model goes: the model path variable when set, else under LocalApplicationData.</summary>
    public string TargetPath { get; } = options.ResolveModelPath();

    /// <summary>True when the model file is there with the expected size.</summary>
    public bool IsModelPresent()
    {
        var file = new FileInfo(TargetPath);
        return file.Exists && file.Length == options.ExpectedModelBytes;
    }

    /// <summary>
    /// Fetches the model unless it is present; false when the size or hash does not match.
    /// Progress reports the fraction of the expected bytes received (0 to 1).
    /// </summary>
    public async Task<bool> DownloadAsync(IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (IsModelPresent()) return true;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(TargetPath))!);
        string partPath = TargetPath + ".part";
        try
        {
            string hash;
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            using (var response = await http.GetAsync(options.ModelDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                await using var target = File.Create(partPath);
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[1 << 16];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    sha.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(Math.Min(1.0, (double)received / options.ExpectedModelBytes));
                }
                if (received != options.ExpectedModelBytes) return false;
                hash = Convert.ToHexString(sha.GetHashAndReset());
            }
            if (!hash.Equals(options.ModelSha256, StringComparison.OrdinalIgnoreCase)) return false;
            File.Move(partPath, TargetPath, overwrite: true);
            return true;
        }
        finally
        {
            File.Delete(partPath);
        }
    }
}
