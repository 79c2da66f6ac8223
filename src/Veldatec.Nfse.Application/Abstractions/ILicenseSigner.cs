/*
 * Declares a signer that turns a license payload into a string.
 */
using Veldatec.Nfse.Application.DTOs;

namespace Veldatec.Nfse.Application.Abstractions;

public interface ILicenseSigner
{
    string Assinar(LicensePayload payload);
}
