/*
 * Try-pattern reader: returns whether a license key yields a payload, with an error out.
 */
using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Application.Abstractions;

public interface ILicenseVerifier
{
    bool TentarLer(string chave, out LicensePayload? payload, out string? erro);
}
