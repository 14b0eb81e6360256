/*
 * Code-behind for the master data screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class MasterView : UserControl
{
    public MasterView()
    {
        InitializeComponent();
    }
}
