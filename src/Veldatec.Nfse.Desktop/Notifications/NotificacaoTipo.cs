namespace Veldatec.Nfse.Desktop.Notifications;

public enum NotificacaoTipo
{
    Sucesso,
    Erro
}
