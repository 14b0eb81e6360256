/*
 * Stores the single user-defined profile as indented JSON at a given path, or by default in a file
 * under the local application data folder. Save and Load both force the ID and display name to the
 * user-defined values, so the stored profile always maps to the catalog's user slot. Load turns
 * every failure into null. Save lets exceptions reach the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZhouyiPro.Rulesets;

/// <summary>
/// ユーザー定義流派をJSONファイルに永続化するストア。
/// ユーザー定義流派の編集内容が失われないようファイルに保存する。
/// 既定の保存先は %LOCALAPPDATA%\ZhouyiPro\user-ruleset.json。
/// </summary>
public sealed class JsonUserRulesetStore : IUserRulesetStore
{
    private readonly string _path;
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively. The enum
    /// converter stores enum member names, so renaming a member makes older files fail to parse,
    /// and Load then returns null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public JsonUserRulesetStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZhouyiPro",
            "user-ruleset.json");
    }

    public ZhouyiRulesetProfile? Load()
    {
        try
        {
            if (!File.Exists(_path))
                return null;

            var json = File.ReadAllText(_path);
            // A file whose content is the JSON literal null deserializes to null.
            var profile = JsonSerializer.Deserialize<ZhouyiRulesetProfile>(json, Options);
            if (profile is null)
                return null;

            // IDと表示名は常に固定（ユーザー定義流派のアイデンティティ）。
            return profile with { RulesetId = ZhouyiRulesetIds.UserDefined, DisplayName = "ユーザー定義" };
        }
        catch
        {
            // 読めない/壊れている場合はnullを返し、既定値にフォールバックさせる（起動を失敗させない）。
            return null;
        }
    }

    public void Save(ZhouyiRulesetProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var normalized = profile with { RulesetId = ZhouyiRulesetIds.UserDefined, DisplayName = "ユーザー定義" };
        // For a bare file name the directory is empty, so no directory is created and the file is
        // written relative to the current directory.
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var json = JsonSerializer.Serialize(normalized, Options);
        // Overwrites any existing file completely.
        File.WriteAllText(_path, json);
    }
}
