/*
 * Code-behind for the ruleset settings screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class RulesetSettingsView : UserControl
{
    public RulesetSettingsView()
    {
        InitializeComponent();
    }
}
