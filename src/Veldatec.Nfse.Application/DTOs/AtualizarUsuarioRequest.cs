/*
 * Immutable record of a user update's fields; NovaSenha and PrestadorIds may be null, and
 * PrestadorIds is null when omitted.
 */
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.DTOs;

public sealed record AtualizarUsuarioRequest(
    Guid Id,
    string Nome,
    string Login,
    PapelUsuario Papel,
    bool Ativo,
    string? NovaSenha,
    IReadOnlyList<Guid>? PrestadorIds = null);
