/*
 * Code-behind for the presentation mode screen: it loads its XAML and, once a second, has the view model
 * refresh the elapsed-time label of the session timer.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using ZhouyiPro.Presentation.ViewModels;

namespace ZhouyiPro.Desktop.Views;

public partial class PresentationModeView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public PresentationModeView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.Presentation.Tick();
        _timer.Start();
    }
}
