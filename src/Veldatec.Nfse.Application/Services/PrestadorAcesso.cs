/*
 * Works out which provider configurations the signed-in user may reach and picks one of them.
 * ResolverEscopoAsync is the shared first step: it checks the user and returns either null,
 * meaning an admin with no restriction, or the provider ids linked to the user.
 * ListarPermitidosAsync and ResolverAsync pass that scope to the repository or check it before
 * loading. GarantirAcessoAsync wraps ResolverAsync and returns only success or the error.
 */
#nullable disable
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Services;

/// <summary>
/// Resolve quais prestadoras o usuário autenticado pode acessar e escolher qual usar.
/// </summary>
public sealed class PrestadorAcesso
{
    private readonly IPrestadorConfigRepository _prestadores;
    private readonly IUsuarioPrestadorRepository _vinculos;
    private readonly IUsuarioRepository _usuarios;
    private readonly ICurrentUser _currentUser;

    public PrestadorAcesso(
        IPrestadorConfigRepository prestadores,
        IUsuarioPrestadorRepository vinculos,
        IUsuarioRepository usuarios,
        ICurrentUser currentUser)
    {
        _prestadores = prestadores;
        _vinculos = vinculos;
        _usuarios = usuarios;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Prestadoras que o usuário pode ver/usar (administrador vê todas).
    /// </summary>
    public async Task<Result<IReadOnlyList<PrestadorConfig>>> ListarPermitidosAsync(
        bool apenasAtivos = false,
        CancellationToken ct = default)
    {
        var escopo = await ResolverEscopoAsync(ct);
        if (!escopo.Sucesso)
            return Result.Fail<IReadOnlyList<PrestadorConfig>>(escopo.Erro!);

        var lista = await _prestadores.ListarAsync(escopo.Valor, apenasAtivos, ct);
        return Result.Ok(lista);
    }

    /// <summary>
    /// With a non-empty id, the scope is checked before loading, so a non-admin gets the permission
    /// error even for an id that does not exist. A null or Guid.Empty id lists the visible
    /// providers instead. For example, a user linked to 3 providers with 2 active, called with
    /// apenasAtivos and exigirSelecaoSeVarios true, gets "Selecione o prestador."; with
    /// exigirSelecaoSeVarios false, the first of those 2 is returned in repository order.
    /// </summary>
    public async Task<Result<PrestadorConfig>> ResolverAsync(
        Guid? prestadorId,
        bool apenasAtivos = true,
        bool exigirSelecaoSeVarios = true,
        CancellationToken ct = default)
    {
        var escopo = await ResolverEscopoAsync(ct);
        if (!escopo.Sucesso)
            return Result.Fail<PrestadorConfig>(escopo.Erro!);

        IReadOnlyList<PrestadorConfig> visiveis;

        if (prestadorId.HasValue && prestadorId.Value != Guid.Empty)
        {
            if (escopo.Valor is not null && !escopo.Valor.Contains(prestadorId.Value))
                return Result.Fail<PrestadorConfig>("Sem permissão para este prestador.");

            var escolhido = await _prestadores.ObterPorIdAsync(prestadorId.Value, ct);
            if (escolhido is null)
                return Result.Fail<PrestadorConfig>("Prestador não encontrado.");
            if (apenasAtivos && !escolhido.Ativo)
                return Result.Fail<PrestadorConfig>("Prestador inativo.");
            return Result.Ok(escolhido);
        }

        visiveis = await _prestadores.ListarAsync(escopo.Valor, apenasAtivos, ct);
        if (visiveis.Count == 0)
            return Result.Fail<PrestadorConfig>("Nenhum prestador disponível.");

        if (exigirSelecaoSeVarios && visiveis.Count > 1)
            return Result.Fail<PrestadorConfig>(
                "Selecione o prestador.");

        return Result.Ok(visiveis[0]);
    }

    public async Task<Result> GarantirAcessoAsync(Guid prestadorId, CancellationToken ct = default)
    {
        // Inactive providers pass here. Guid.Empty takes the listing path, so it succeeds whenever
        // any provider is visible.
        var pr = await ResolverAsync(prestadorId, false, false, ct);
        return pr.Sucesso ? Result.Ok() : Result.Fail(pr.Erro!);
    }

    /// <summary>null = administrador (todas as prestadoras)</summary>
    public async Task<Result<IReadOnlyList<Guid>?>> ResolverEscopoAsync(CancellationToken ct = default)
    {
        if (!_currentUser.EstaAutenticado)
            return Result.Fail<IReadOnlyList<Guid>?>("Não autenticado.");

        // UsuarioId is read as present once EstaAutenticado is true.
        var usuario = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        if (usuario is null || !usuario.Ativo)
            return Result.Fail<IReadOnlyList<Guid>?>("Usuário inválido.");

        // A null value means no filter, and the repository calls treat it as all providers.
        if (usuario.Papel == PapelUsuario.Admin)
            return Result.Ok<IReadOnlyList<Guid>?>(null);

        var ids = await _vinculos.ListarPrestadorIdsAsync(usuario.Id, ct);
        return Result.Ok<IReadOnlyList<Guid>?>(ids);
    }
}
