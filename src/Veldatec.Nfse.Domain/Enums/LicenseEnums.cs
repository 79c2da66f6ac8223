/*
 * Licence state and plan enums. The default value of LicenseSituacao is Ausente (0).
 */
namespace Veldatec.Nfse.Domain.Enums;

public enum LicenseSituacao
{
    Ausente = 0,
    Invalida = 1,
    Expirada = 2,
    Valida = 3,
    Trial = 4,
    TrialExpirado = 5
}

public enum LicensePlano
{
    Starter = 1,
    Business = 2
}
