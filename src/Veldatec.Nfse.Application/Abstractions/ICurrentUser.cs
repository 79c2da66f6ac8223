/*
 * Exposes the current user's id, name, login and role, with Set to fill that state and Clear to
 * reset it.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Abstractions;

public interface ICurrentUser
{
    Guid? UsuarioId { get; }
    string? Nome { get; }
    string? Login { get; }
    PapelUsuario? Papel { get; }
    bool EstaAutenticado { get; }

    void Set(Guid id, string nome, string login, PapelUsuario papel);
    void Clear();
}
