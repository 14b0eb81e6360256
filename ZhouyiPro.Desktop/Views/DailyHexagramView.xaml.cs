/*
 * Code-behind for the daily hexagram screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class DailyHexagramView : UserControl
{
    public DailyHexagramView()
    {
        InitializeComponent();
    }
}
