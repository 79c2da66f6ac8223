using System.Windows;
using System.Windows.Controls;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

public partial class ConfiguracoesView : UserControl
{
    public ConfiguracoesView()
    {
        InitializeComponent();
        // The view model clears the password after an import attempt and on "Novo"; the box follows.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is ConfiguracoesViewModel vm)
                vm.PropertyChanged += (_, a) =>
                {
                    if (a.PropertyName == nameof(vm.SenhaCertificado) && vm.SenhaCertificado.Length == 0)
                        SenhaCertificadoBox.Clear();
                };
        };
    }

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so each change is copied to the view model here.
    /// </summary>
    private void SenhaCertificadoBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConfiguracoesViewModel vm)
            vm.SenhaCertificado = ((PasswordBox)sender).Password;
    }
}
