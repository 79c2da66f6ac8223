using System.Windows.Controls;

namespace Veldatec.Nfse.Desktop.Views;

public partial class AuditoriaView : UserControl
{
    public AuditoriaView()
    {
        // Only loads the XAML; this class adds no behaviour of its own.
        InitializeComponent();
    }
}
