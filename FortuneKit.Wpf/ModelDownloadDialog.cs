/*
 * Offers the local AI model at window start: nothing happens when AI is switched off or the model
 * is already in place; otherwise the user is asked whether to download it (about 1.1 GB) and, on
 * yes, a small window shows the progress of LocalModelDownloader until it ends.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

/// <summary>ローカルAIモデルが無ければダウンロードを促す。</summary>
public static class ModelDownloadDialog
{
    public static void EnsureModel(LocalAiOptions options)
    {
        var downloader = new LocalModelDownloader(options);
        if (options.IsDisabled() || downloader.IsModelPresent())
        {
            return;
        }
        var answer = MessageBox.Show(
            "AIアシスタント用のモデル（約1.1GB）がまだありません。今ダウンロードしますか？\n（しない場合もAIを使わない機能はそのまま使えます）",
            "ローカルAIモデル", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 18, Margin = new Thickness(0, 8, 0, 0) };
        var window = new Window
        {
            Title = "ローカルAIモデルのダウンロード",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Children = { new TextBlock { Text = "ダウンロードしています…" }, bar },
            },
        };
        var ok = false;
        window.Loaded += async (_, _) =>
        {
            var progress = new Progress<double>(value => bar.Value = value);
            try
            {
                ok = await Task.Run(() => downloader.DownloadAsync(progress));
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                ok = false;
            }
            window.Close();
        };
        window.ShowDialog();
        MessageBox.Show(
            ok ? "モデルを配置しました。" : "モデルを取得できませんでした。AIアシスタントはAIを使わない応答で動きます。",
            "ローカルAIモデル", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
}
