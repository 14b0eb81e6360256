/*
 * Code-behind for the PDF report screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ZhouyiPro.Desktop.Views;

public partial class PdfView : UserControl
{
    public PdfView()
    {
        InitializeComponent();
    }
}
