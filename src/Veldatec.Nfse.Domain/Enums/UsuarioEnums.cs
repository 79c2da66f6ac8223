/*
 * User roles and audit actions, each with explicit values starting at 1.
 */
namespace Veldatec.Nfse.Domain.Enums;

public enum PapelUsuario
{
    Admin = 1,
    Operador = 2,
    Consulta = 3
}

public enum AuditoriaAcao
{
    Criado = 1,
    Alterado = 2,
    Excluido = 3
}
