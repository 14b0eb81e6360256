/*
 * What the shell view model asks of the desktop around it: a yes/no confirmation, a folder
 * picker (both drawn by the WPF layer) and the small application state kept between runs (first
 * run done, the last PDF folder, whether to ask for the folder on each export), stored as JSON.
 */
using System.Text.Json;

namespace FortuneKit.Presentation.Services;

/// <summary>はい／いいえの確認ダイアログ。</summary>
public interface IConfirmationDialog
{
    bool Confirm(string title, string message);
}

/// <summary>保存先フォルダの選択。キャンセルされたら null。</summary>
public interface ISaveLocationPicker
{
    string? PickFolder(string title, string? initialFolder);
}

/// <summary>起動をまたいで残すアプリの状態。</summary>
public sealed record AppStateData(bool FirstRunCompleted = false, string? LastPdfFolder = null, bool AskPdfLocationEachTime = true);

/// <summary>アプリの状態の保存先。</summary>
public interface IAppStateStore
{
    AppStateData Load();

    void Save(AppStateData state);

    void SetLastPdfFolder(string folder);
}

/// <summary>アプリの状態を1つの JSON ファイルに保存する。ファイルが無い・読めないときは初期状態。</summary>
public sealed class JsonAppStateStore(string path) : IAppStateStore
{
    public AppStateData Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppStateData>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return new();
        }
    }

    public void Save(AppStateData state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }

    public void SetLastPdfFolder(string folder) => Save(Load() with { LastPdfFolder = folder });
}
