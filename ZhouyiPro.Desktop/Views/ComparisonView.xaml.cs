/*
 * Code-behind for the comparison screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class ComparisonView : UserControl
{
    public ComparisonView()
    {
        InitializeComponent();
    }
}
