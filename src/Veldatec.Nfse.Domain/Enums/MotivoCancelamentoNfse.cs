namespace Veldatec.Nfse.Domain.Enums;

/// <summary>Motivo do cancelamento (cMotivo) conforme layout DPS ADN.</summary>
public enum MotivoCancelamentoNfse
{
    ErroNaEmissao = 1,
    ServicoNaoPrestado = 2,
    Outros = 9
}
