/*
 * Immutable records for login, user data, initial password change and user creation requests.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

public sealed record LoginRequest(string Login, string Senha);

public sealed record UsuarioDto(
    Guid Id,
    string Nome,
    string Login,
    PapelUsuario Papel,
    bool Ativo,
    IReadOnlyList<Guid> PrestadorIds,
    bool DeveAlterarSenha);

public sealed record AlterarSenhaInicialRequest(string NovaSenha, string Confirmacao);

/// <summary>
/// PrestadorIds may be omitted, which leaves it null rather than an empty list, unlike the
/// non-nullable list in UsuarioDto.
/// </summary>
public sealed record CriarUsuarioRequest(
    string Nome,
    string Login,
    string Senha,
    PapelUsuario Papel,
    IReadOnlyList<Guid>? PrestadorIds = null);
