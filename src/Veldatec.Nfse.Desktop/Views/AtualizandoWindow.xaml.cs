using System.Windows;

namespace Veldatec.Nfse.Desktop.Views;

/// <summary>
/// Aviso mostrado por AtualizadorDesktop enquanto o pacote novo é baixado e aplicado.
/// </summary>
public partial class AtualizandoWindow : Window
{
    public AtualizandoWindow()
    {
        InitializeComponent();
    }
}
