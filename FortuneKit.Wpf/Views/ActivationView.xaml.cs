/*
 * Code-behind for the manual activation screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace FortuneKit.Wpf.Views;

/// <summary>手動認証（オフライン認証）画面。</summary>
public partial class ActivationView : UserControl
{
    public ActivationView()
    {
        InitializeComponent();
    }
}
