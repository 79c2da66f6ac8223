/*
 * Code-behind that loads the layout and passes the grid's current selection to a ServicosViewModel
 * each time it changes.
 */
using System.Linq;
using System.Windows.Controls;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

public partial class ServicosView : UserControl
{
    public ServicosView()
    {
        InitializeComponent();
    }

    // Devolve a seleção da grade ao ViewModel.
    private void GradeServicos_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early when the DataContext is not a ServicosViewModel.
        if (DataContext is not ServicosViewModel vm) return;

        // Passes the whole current selection, not just the change; OfType drops any selected item
        // that is not a ServicoDto.
        vm.DefinirSelecionados(GradeServicos.SelectedItems.OfType<ServicoDto>());
    }
}
