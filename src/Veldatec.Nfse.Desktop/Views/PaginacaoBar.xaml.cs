using System.Windows.Controls;

namespace Veldatec.Nfse.Desktop.Views;

/// <summary>
/// Barra de paginação compartilhada pelas telas com lista paginada; o DataContext é um
/// PaginacaoViewModel.
/// </summary>
public partial class PaginacaoBar : UserControl
{
    public PaginacaoBar()
    {
        InitializeComponent();
    }
}
