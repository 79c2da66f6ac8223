/*
 * Immutable toast entry: type, title and message are fixed at construction, and each instance gets
 * its own Guid, so two toasts with equal text stay distinct.
 */
namespace Veldatec.Nfse.Desktop.Notifications;

public sealed class NotificacaoItem
{
    public Guid Id { get; } = Guid.NewGuid();

    public NotificacaoTipo Tipo { get; }
    public string Titulo { get; }
    public string Mensagem { get; }

    public NotificacaoItem(
        NotificacaoTipo tipo,
        string titulo,
        string mensagem)
    {
        Tipo = tipo;
        Titulo = titulo;
        Mensagem = mensagem;
    }
}
