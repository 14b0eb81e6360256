/*
 * Saves the report layout settings as indented JSON at a single file path and reads them back.
 * Load gives null when there is no usable file, so callers need their own fallback.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ZhouyiPro.Application.Operations;

/// <summary>章ごとの表示オン/オフ設定を、章キーとあわせて保存・再読み込みできるようにする。</summary>
public sealed record ReportChapterSetting(string Key, bool Enabled);

/// <summary>文庫本・フルコース両方の章の表示設定と、自由記入ボックスの中身をまとめて保存する。</summary>
public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting> StandardChapters,
    IReadOnlyList<ReportChapterSetting> CompleteChapters,
    string CustomChapterTitle,
    string CustomChapterBody);

/// <summary>端末ごとのファイルに保存する実装（ローカル保存のみ・外部送信はしません）。ファイルがない・壊れている場合は null を返す。</summary>
public sealed class JsonReportLayoutStore : IReportLayoutStore
{
    private readonly string _path;
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public JsonReportLayoutStore(string path)
    {
        _path = path;
    }

    public ReportLayoutSettings? Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<ReportLayoutSettings>(json, Options);
        }
        catch
        {
            return null;
        }
    }

    public void Save(ReportLayoutSettings settings)
    {
        // The parent folder is created first so that a first save into a new folder works. If the
        // file already exists, it is overwritten in full.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(settings, Options);
        File.WriteAllText(_path, json);
    }
}
