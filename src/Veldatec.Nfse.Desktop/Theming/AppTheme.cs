namespace Veldatec.Nfse.Desktop.Theming;

public enum AppTheme
{
    Light,
    Dark
}
