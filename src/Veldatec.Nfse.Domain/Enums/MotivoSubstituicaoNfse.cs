namespace Veldatec.Nfse.Domain.Enums;

/// <summary>Motivo da substituição (tpSubst) conforme layout DPS ADN.</summary>
public enum MotivoSubstituicaoNfse
{
    DesenquadramentoSimples = 1,
    EnquadramentoSimples = 2,
    InclusaoImunidade = 3,
    ExclusaoImunidade = 4,
    RejeicaoTomador = 5,
    Outros = 99
}
