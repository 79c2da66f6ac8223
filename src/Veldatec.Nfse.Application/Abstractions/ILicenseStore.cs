/*
 * Reads a stored license key, which may be null, and saves one.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface ILicenseStore
{
    string? ObterChave();
    void SalvarChave(string chave);
}
