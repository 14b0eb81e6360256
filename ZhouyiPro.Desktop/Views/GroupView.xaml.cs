/*
 * Code-behind for the group screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class GroupView : UserControl
{
    public GroupView()
    {
        InitializeComponent();
    }
}
