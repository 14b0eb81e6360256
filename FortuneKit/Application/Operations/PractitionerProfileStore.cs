/*
 * Reads the practitioner profile from its JSON file; a missing or unreadable file gives the
 * default profile the store was built with.
 */
using System.Text.Json;

namespace FortuneKit.Application.Operations;

/// <summary>鑑定士プロフィールの保存先。</summary>
public interface IPractitionerProfileStore
{
    PractitionerProfile Load();
}

/// <summary>JSON ファイルの鑑定士プロフィール。ファイルが無い・読めないときは既定のプロフィール。</summary>
public sealed class JsonPractitionerProfileStore(string path, PractitionerProfile defaultProfile) : IPractitionerProfileStore
{
    public PractitionerProfile Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<PractitionerProfile>(File.ReadAllText(path)) ?? defaultProfile : defaultProfile;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return defaultProfile;
        }
    }
}
