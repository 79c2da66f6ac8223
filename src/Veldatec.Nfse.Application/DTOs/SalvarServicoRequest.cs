/*
 * Input for saving a service; Ativo defaults to true and Ordem to 0 when omitted.
 */
namespace Veldatec.Nfse.Application.DTOs;

public sealed record SalvarServicoRequest(
    Guid? Id,
    string Codigo,
    string CodigoNbs,
    string Descricao,
    string DiscriminacaoPadrao,
    decimal AliquotaIssPadrao,
    bool Favorito,
    bool Ativo = true,
    int Ordem = 0);
