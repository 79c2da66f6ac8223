/*
 * Handles sign-in, changing the initial password, sign-out and admin management of users, using a
 * user repository, a user-to-provider link repository, a password hasher and a shared current-user
 * session. LoginAsync checks the credentials and then fills the session. Every other method reads
 * that session to decide whether the caller is signed in and who they are. AtualizarUsuarioAsync
 * refreshes the session when it edits the signed-in user. Creating or reactivating a user first
 * asks LicenseAppService for operator quota. Every write path ends with the unit of work's
 * SaveChangesAsync.
 */
using AppResult = Veldatec.Nfse.Application.Common.Result;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Application.Security;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Services;

public class AuthAppService
{
    private readonly IUsuarioRepository _usuarios;
    /// <summary>
    /// Holds the provider ids linked to each user. SubstituirAsync replaces them as a set, and
    /// ToDtoAsync reads them back for every DTO.
    /// </summary>
    private readonly IUsuarioPrestadorRepository _vinculos;
    private readonly IPasswordHasher _hasher;
    private readonly ICurrentUser _currentUser;
    private readonly ITrialClockStore _trialClock;
    private readonly LicenseAppService _license;
    private readonly IUnitOfWork _uow;

    public AuthAppService(
        IUsuarioRepository usuarios,
        IUsuarioPrestadorRepository vinculos,
        IPasswordHasher hasher,
        ICurrentUser currentUser,
        ITrialClockStore trialClock,
        LicenseAppService license,
        IUnitOfWork uow)
    {
        _usuarios = usuarios;
        _vinculos = vinculos;
        _hasher = hasher;
        _currentUser = currentUser;
        _trialClock = trialClock;
        _license = license;
        _uow = uow;
    }

    public async Task<Result<UsuarioDto>> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        // A login or password that is empty or only whitespace fails here, before the repository
        // is touched.
        if (string.IsNullOrWhiteSpace(request.Login) || string.IsNullOrWhiteSpace(request.Senha))
            return AppResult.Fail<UsuarioDto>("Informe login e senha.");

        // The login is trimmed before the lookup, so " ana " finds "ana"; the password is passed
        // to the hasher untrimmed.
        var usuario = await _usuarios.ObterPorLoginAsync(request.Login.Trim(), ct);
        // An unknown login, an inactive user and a wrong password all produce the same message, so
        // the response does not say which check failed.
        if (usuario is null || !usuario.Ativo || !_hasher.Verify(request.Senha, usuario.SenhaHash))
            return AppResult.Fail<UsuarioDto>("Login ou senha inválidos.");

        // The session is filled as soon as the credentials pass. Later calls take the caller's id
        // and role from it.
        _currentUser.Set(usuario.Id, usuario.Nome, usuario.Login, usuario.Papel);

        // Only users that SuperUsuario does not recognize feed the trial clock, with the current
        // UTC time.
        if (!SuperUsuario.EhUsuario(usuario))
            _trialClock.RegistrarPrimeiroLoginSeAusente(DateTimeOffset.UtcNow);

        // Signing in with the default initial password flags the account for a forced change
        // unless it is already flagged. The flag is saved at once, so the DTO returned below
        // already carries DeveAlterarSenha as true.
        if (SenhaInicial.EhPadrao(request.Senha) && !usuario.DeveAlterarSenha && !SuperUsuario.EhUsuario(usuario))
        {
            usuario.ExigirTrocaSenha();
            await _uow.SaveChangesAsync(ct);
        }

        return AppResult.Ok(await ToDtoAsync(usuario, ct));
    }

    public async Task<AppResult> AlterarSenhaInicialAsync(AlterarSenhaInicialRequest request, CancellationToken ct = default)
    {
        // Depends on the session that LoginAsync set.
        if (!_currentUser.EstaAutenticado || _currentUser.UsuarioId is null)
            return AppResult.Fail("Não autenticado.");

        // The minimum is 6 characters: "abc12" fails and "abc123" passes.
        if (string.IsNullOrWhiteSpace(request.NovaSenha) || request.NovaSenha.Length < 6)
            return AppResult.Fail("A nova senha deve ter ao menos 6 caracteres.");

        // The comparison is ordinal, so "Abc123" and "abc123" do not match.
        if (!string.Equals(request.NovaSenha, request.Confirmacao, StringComparison.Ordinal))
            return AppResult.Fail("A confirmação não confere.");

        if (SenhaInicial.EhPadrao(request.NovaSenha))
            return AppResult.Fail("Não use a senha inicial. Escolha outra.");

        var usuario = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId.Value, ct);
        if (usuario is null || !usuario.Ativo)
            return AppResult.Fail("Usuário não encontrado.");

        // Checking the new password against the stored hash rejects reusing the current password.
        if (_hasher.Verify(request.NovaSenha, usuario.SenhaHash))
            return AppResult.Fail("A nova senha deve ser diferente da atual.");

        // Storing the new hash with exigirTrocaNoProximoLogin false clears the forced-change flag
        // set at login.
        usuario.AlterarSenha(_hasher.Hash(request.NovaSenha), exigirTrocaNoProximoLogin: false);
        await _uow.SaveChangesAsync(ct);
        return AppResult.Ok();
    }

    public void Logout() => _currentUser.Clear();

    public async Task<Result<IReadOnlyList<UsuarioDto>>> ListarUsuariosAsync(CancellationToken ct = default)
    {
        // Treats Papel as having a value whenever EstaAutenticado is true. Only the Admin role
        // passes.
        if (!_currentUser.EstaAutenticado || !_currentUser.Papel!.Value.Equals(PapelUsuario.Admin))
            return AppResult.Fail<IReadOnlyList<UsuarioDto>>("Sem permissão.");

        var lista = await _usuarios.ListarAsync(ct);
        var dtos = new List<UsuarioDto>();
        // SuperUsuario accounts are left out. Each remaining user costs one link lookup in
        // ToDtoAsync.
        foreach (var u in lista.Where(u => !SuperUsuario.EhUsuario(u)))
            dtos.Add(await ToDtoAsync(u, ct));

        return AppResult.Ok<IReadOnlyList<UsuarioDto>>(dtos);
    }

    public async Task<Result<PaginaResultado<UsuarioDto>>> ListarUsuariosPaginadoAsync(PaginacaoRequest paginacao, CancellationToken ct = default)
    {
        if (!_currentUser.EstaAutenticado || !_currentUser.Papel!.Value.Equals(PapelUsuario.Admin))
            return AppResult.Fail<PaginaResultado<UsuarioDto>>("Sem permissão.");

        // This method applies no SuperUsuario filter of its own. The repository gets the paging
        // request and a fixed string.
        var pagina = await _usuarios.ListarPaginadoAsync(paginacao, "veldatec", ct);
        var dtos = new List<UsuarioDto>(pagina.Itens.Count);
        foreach (var u in pagina.Itens)
            dtos.Add(await ToDtoAsync(u, ct));

        // The total, page and size are copied from the repository page, so the paging metadata
        // matches the mapped items.
        return AppResult.Ok(new PaginaResultado<UsuarioDto>(dtos, pagina.Total, pagina.Pagina, pagina.Tamanho));
    }

    public async Task<Result<UsuarioDto>> CriarUsuarioAsync(CriarUsuarioRequest request, CancellationToken ct = default)
    {
        if (!_currentUser.EstaAutenticado)
            return AppResult.Fail<UsuarioDto>("Não autenticado.");

        // Permission comes from the stored user's PodeGerenciarUsuarios, not from the session role
        // used by the list methods.
        var admin = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        if (admin is null || !admin.PodeGerenciarUsuarios())
            return AppResult.Fail<UsuarioDto>("Sem permissão.");

        if (string.IsNullOrWhiteSpace(request.Senha) || request.Senha.Length < 6)
            return AppResult.Fail<UsuarioDto>("Senha deve ter ao menos 6 caracteres.");

        // A reserved login is rejected before the duplicate lookup.
        if (SuperUsuario.EhLoginReservado(request.Login))
            return AppResult.Fail<UsuarioDto>("Login reservado.");

        var existe = await _usuarios.ObterPorLoginAsync(request.Login, ct);
        if (existe is not null)
            return AppResult.Fail<UsuarioDto>("Login já cadastrado.");

        var usuarios = await _usuarios.ListarAsync(ct);
        // Quota is requested for the current active licensed count plus the new user: with 4
        // active, it asks for 5.
        var ativos = SuperUsuario.ContarAtivosLicenciados(usuarios);
        var cota = _license.GarantirCotaOperadores(ativos + 1);
        if (!cota.Sucesso)
            return AppResult.Fail<UsuarioDto>(cota.Erro!);

        var usuario = new Usuario(request.Nome, request.Login, _hasher.Hash(request.Senha), request.Papel);
        await _usuarios.AdicionarAsync(usuario, ct);
        // A null PrestadorIds becomes an empty set, so the new user starts with no provider links.
        await _vinculos.SubstituirAsync(usuario.Id, request.PrestadorIds ?? Array.Empty<Guid>(), ct);
        // The new user and its links are saved in one SaveChangesAsync call.
        await _uow.SaveChangesAsync(ct);
        return AppResult.Ok(await ToDtoAsync(usuario, ct));
    }

    public async Task<AppResult> AtualizarUsuarioAsync(AtualizarUsuarioRequest request, CancellationToken ct = default)
    {
        if (!_currentUser.EstaAutenticado)
            return AppResult.Fail("Não autenticado.");

        var admin = await _usuarios.ObterPorIdAsync(_currentUser.UsuarioId!.Value, ct);
        if (admin is null || !admin.PodeGerenciarUsuarios())
            return AppResult.Fail("Sem permissão.");

        var usuario = await _usuarios.ObterPorIdAsync(request.Id, ct);
        if (usuario is null)
            return AppResult.Fail("Usuário não encontrado.");

        // SuperUsuario accounts cannot be edited through this method.
        if (SuperUsuario.EhUsuario(usuario))
            return AppResult.Fail("Usuário reservado.");

        // Stops an admin from deactivating their own account.
        if (usuario.Id == admin.Id && !request.Ativo)
            return AppResult.Fail("Não é possível desativar o próprio usuário.");

        if (string.IsNullOrWhiteSpace(request.Login))
            return AppResult.Fail("Informe o login.");

        if (SuperUsuario.EhLoginReservado(request.Login))
            return AppResult.Fail("Login reservado.");

        var loginOcupado = await _usuarios.ObterPorLoginAsync(request.Login, ct);
        // A match on this same user is allowed, which keeps an unchanged login valid.
        if (loginOcupado is not null && loginOcupado.Id != usuario.Id)
            return AppResult.Fail("Login já cadastrado.");

        // Quota is checked only when an inactive user becomes active. Edits to active users and
        // deactivations skip it.
        if (!usuario.Ativo && request.Ativo)
        {
            var usuarios = await _usuarios.ListarAsync(ct);
            var ativos = SuperUsuario.ContarAtivosLicenciados(usuarios);
            var cota = _license.GarantirCotaOperadores(ativos + 1);
            if (!cota.Sucesso)
                return AppResult.Fail(cota.Erro!);
        }

        // The entity is changed in memory here; nothing is persisted until SaveChangesAsync below.
        usuario.Atualizar(request.Nome, request.Login, request.Papel, request.Ativo);

        // A blank NovaSenha keeps the current password.
        if (!string.IsNullOrWhiteSpace(request.NovaSenha))
        {
            if (request.NovaSenha.Length < 6)
                return AppResult.Fail("Senha deve ter ao menos 6 caracteres.");

            // Resetting another user's password forces them to change it at next login. Changing
            // your own password does not.
            usuario.AlterarSenha(_hasher.Hash(request.NovaSenha), exigirTrocaNoProximoLogin: usuario.Id != admin.Id);
        }

        // A null PrestadorIds leaves the links untouched. An empty list replaces them with an
        // empty set.
        if (request.PrestadorIds is not null)
            await _vinculos.SubstituirAsync(usuario.Id, request.PrestadorIds, ct);

        await _uow.SaveChangesAsync(ct);

        // When the signed-in user edits themselves, the session is refreshed so the new name,
        // login and role apply at once.
        if (_currentUser.UsuarioId == usuario.Id)
            _currentUser.Set(usuario.Id, usuario.Nome, usuario.Login, usuario.Papel);

        return AppResult.Ok();
    }

    /// <summary>
    /// Builds the DTO with the user's linked provider ids, fetched with one repository call per
    /// user.
    /// </summary>
    private async Task<UsuarioDto> ToDtoAsync(Usuario u, CancellationToken ct)
    {
        var ids = await _vinculos.ListarPrestadorIdsAsync(u.Id, ct);
        return new UsuarioDto(u.Id, u.Nome, u.Login, u.Papel, u.Ativo, ids, u.DeveAlterarSenha);
    }
}
