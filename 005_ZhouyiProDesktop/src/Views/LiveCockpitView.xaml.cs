/*
 * Code-behind for the live reading cockpit screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class LiveCockpitView : UserControl
{
    public LiveCockpitView()
    {
        InitializeComponent();
    }
}
