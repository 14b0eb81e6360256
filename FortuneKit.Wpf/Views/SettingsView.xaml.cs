/*
 * Code-behind for the settings screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace FortuneKit.Wpf.Views;

/// <summary>設定・バックアップ・ライセンス画面。</summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
