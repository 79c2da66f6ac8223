/*
 * Mutable holder of the logged-in user's identity: Set fills all four values, Clear empties them,
 * and EstaAutenticado checks only UsuarioId.
 */
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Infrastructure.Security;

public class CurrentUser : ICurrentUser
{
    public Guid? UsuarioId { get; private set; }
    public string? Nome { get; private set; }
    public string? Login { get; private set; }
    public PapelUsuario? Papel { get; private set; }

    public bool EstaAutenticado => UsuarioId is not null;

    /// <summary>
    /// Overwrites any earlier identity without needing Clear first.
    /// </summary>
    public void Set(Guid id, string nome, string login, PapelUsuario papel)
    {
        UsuarioId = id;
        Nome = nome;
        Login = login;
        Papel = papel;
    }

    public void Clear()
    {
        UsuarioId = null;
        Nome = null;
        Login = null;
        Papel = null;
    }
}
