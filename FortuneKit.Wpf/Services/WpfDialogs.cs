/*
 * The WPF side of the presentation services: a yes/no confirmation drawn as a MessageBox, and a
 * folder picker drawn by the system folder dialog (null when the user cancels).
 */
using System.Windows;
using FortuneKit.Presentation.Services;
using Microsoft.Win32;

namespace FortuneKit.Wpf.Services;

/// <summary>はい／いいえを MessageBox で尋ねる。</summary>
public sealed class WpfConfirmationDialog : IConfirmationDialog
{
    public bool Confirm(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
}

/// <summary>保存先フォルダをフォルダ選択ダイアログで選ばせる。</summary>
public sealed class WpfSaveLocationPicker : ISaveLocationPicker
{
    public string? PickFolder(string title, string? initialFolder)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initialFolder ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
