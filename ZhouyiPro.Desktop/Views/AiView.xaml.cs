/*
 * Code-behind for the AI screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class AiView : UserControl
{
    public AiView()
    {
        InitializeComponent();
    }
}
