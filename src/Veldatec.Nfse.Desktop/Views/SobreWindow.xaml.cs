/*
 * Code-behind for the about window: its view model comes from the App.Services container, and the
 * close button closes the window.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Veldatec.Nfse.Desktop.ViewModels;

namespace Veldatec.Nfse.Desktop.Views;

public partial class SobreWindow : Window
{
    public SobreWindow()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<SobreViewModel>();
    }

    private void Fechar_OnClick(object sender, RoutedEventArgs e) => Close();
}
