/*
 * Code-behind for the chart screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class ChartView : UserControl
{
    public ChartView()
    {
        InitializeComponent();
    }
}
