/*
 * Code-behind for the presentation mode screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class PresentationModeView : UserControl
{
    public PresentationModeView()
    {
        InitializeComponent();
    }
}
