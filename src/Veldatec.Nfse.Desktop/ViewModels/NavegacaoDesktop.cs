using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Desktop.ViewModels;

/// <summary>
/// Pedido de navegação entre telas que vive fora da árvore visual
/// (singleton). O ViewModel da tela que sabe que vai substituir avisa
/// aqui; a janela principal escuta e troca a tela montando o ViewModel
/// da emissão a partir do DTO, sem acoplar as duas pontas.
/// </summary>
public sealed class NavegacaoDesktop
{
    /// <summary>
    /// Listeners run synchronously on the caller's thread. With no subscriber, the request is
    /// silently dropped.
    /// </summary>
    public event Action<NotaFiscalDto>? SubstituicaoSolicitada;

    public void IrParaSubstituicao(NotaFiscalDto nota)
        => SubstituicaoSolicitada?.Invoke(nota);
}
