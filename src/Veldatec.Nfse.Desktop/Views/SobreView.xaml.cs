/*
 * Code-behind that loads the SobreView layout and opens hyperlink targets and a fixed site address
 * through the system shell.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using Veldatec.Nfse.Desktop.Theming;
using Veldatec.Nfse.Desktop.ViewModels;
using Velopack;

namespace Veldatec.Nfse.Desktop.Views;

public partial class SobreView : UserControl
{
    public SobreView()
    {
        InitializeComponent();
    }

    private void OnNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the URL with its default handler instead of trying
        // to run it as an executable.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the hyperlink from also attempting its own navigation.
        e.Handled = true;
    }

    private void Mk3Site_OnClick(object sender, MouseButtonEventArgs e)
        => Process.Start(new ProcessStartInfo("https://empresa.example/pt") { UseShellExecute = true });
}
