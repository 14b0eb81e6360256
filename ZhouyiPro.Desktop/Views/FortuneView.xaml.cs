/*
 * Code-behind for the fortune screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class FortuneView : UserControl
{
    public FortuneView()
    {
        InitializeComponent();
    }
}
