/*
 * Service data with its codes, default texts, ISS rate and flags, plus a read-only list of NBS
 * item options.
 */
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Application.DTOs;

public sealed record ServicoDto(
    Guid Id,
    string Codigo,
    string CodigoNbs,
    string Descricao,
    string DiscriminacaoPadrao,
    decimal AliquotaIssPadrao,
    bool Favorito,
    bool Ativo,
    int Ordem,
    IReadOnlyList<NbsItemDto> NbsOpcoes);
