/*
 * Defines person type, invoice status and NFS-e environment enums with explicit numeric values.
 * StatusNota starts at Rascunho = 0.
 */
namespace Veldatec.Nfse.Domain.Enums;

public enum TipoPessoa
{
    Fisica = 1,
    Juridica = 2
}

public enum StatusNota
{
    Rascunho = 0,
    Enviada = 1,
    Autorizada = 2,
    Rejeitada = 3,
    Cancelada = 4,
    Substituida = 5
}

public enum AmbienteNfse
{
    Homologacao = 1,
    Producao = 2
}
