using Veldatec.Nfse.Domain.Enums;


namespace Veldatec.Nfse.Application.DTOs;

/// <summary>
/// Item da trilha de auditoria já com o nome do usuário e os campos alterados resolvidos.
/// </summary>
/// <param name="AlteracoesJson">As alterações brutas no formato gravado.</param>
/// <param name="Alteracoes">As alterações resolvidas para exibição (rótulo dos campos e valores).</param>
public sealed record AuditoriaEventoDto(
    Guid Id,
    DateTime OcorridoEm,
    string UsuarioLogin,
    string UsuarioNome,
    string Entidade,
    string EntidadeRotulo,
    Guid EntidadeId,
    AuditoriaAcao Acao,
    string AcaoRotulo,
    string Resumo,
    string AlteracoesJson,
    IReadOnlyList<AuditoriaAlteracaoDto> Alteracoes);
