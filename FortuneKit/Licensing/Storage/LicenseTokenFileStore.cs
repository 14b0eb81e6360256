/*
 * Keeps the accepted licence token as a text file; Write creates the folder when needed.
 */
namespace FortuneKit.Licensing.Storage;

/// <summary>認証済みトークンを1つのファイルに保存・読み出す。</summary>
public sealed class LicenseTokenFileStore(string path)
{
    /// <summary>保存済みトークン。ファイルがなければ null。</summary>
    public string? Read() => File.Exists(path) ? File.ReadAllText(path) : null;

    public void Write(string compact)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, compact);
    }
}
