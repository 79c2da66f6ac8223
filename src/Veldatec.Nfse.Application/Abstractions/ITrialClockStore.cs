/*
 * Reads the first-login UTC time, nullable, and records one when absent.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface ITrialClockStore
{
    DateTimeOffset? ObterPrimeiroLoginUtc();
    void RegistrarPrimeiroLoginSeAusente(DateTimeOffset utc);
}
