/*
 * Builds a DANFSe result from NFS-e XML for an environment, optionally marked cancelled.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Abstractions.Nfse;

public interface IDanfseGenerator
{
    DanfseGeracaoResultado Gerar(string xmlNfse, AmbienteNfse ambiente, bool cancelada = false);
}
