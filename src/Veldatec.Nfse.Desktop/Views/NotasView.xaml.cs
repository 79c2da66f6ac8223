/*
 * Code-behind that only loads the NotasView XAML layout, with no logic.
 */
using System.Windows.Controls;

namespace Veldatec.Nfse.Desktop.Views;

public partial class NotasView : UserControl
{
    public NotasView()
    {
        InitializeComponent();
    }
}
