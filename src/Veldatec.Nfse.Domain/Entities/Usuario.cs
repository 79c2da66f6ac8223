/*
 * Defines application users and the link between a user and a prestador. Usuario stores a name, a
 * lowercased login, a password hash supplied by the caller, a role and status flags. The Pode*
 * methods derive permissions from Ativo and Papel. UsuarioPrestador pairs a user Guid with a
 * prestador Guid and rejects empty ones.
 */
using Veldatec.Nfse.Domain.Common;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Domain.Entities;

/// <summary>Usuário da aplicação.</summary>
public class Usuario : Entity
{
    public string Nome { get; private set; } = string.Empty;
    public string Login { get; private set; } = string.Empty;
    public string SenhaHash { get; private set; } = string.Empty;
    public PapelUsuario Papel { get; private set; }
    public bool Ativo { get; private set; } = true;

    /// <summary>Obriga troca de senha no próximo login (senha padrão ou reset).</summary>
    public bool DeveAlterarSenha { get; private set; }

    private Usuario() { }

    public Usuario(string nome, string login, string senhaHash, PapelUsuario papel, bool deveAlterarSenha = true)
    {
        Nome = Require(nome, nameof(nome));
        // The login is trimmed and then lowercased, so " Admin " is stored as "admin". Atualizar
        // normalises the login the same way.
        Login = Require(login, nameof(login)).ToLowerInvariant();
        SenhaHash = Require(senhaHash, nameof(senhaHash));
        Papel = papel;
        DeveAlterarSenha = deveAlterarSenha;
    }

    public void Atualizar(string nome, string login, PapelUsuario papel, bool ativo)
    {
        Nome = Require(nome, nameof(nome));
        Login = Require(login, nameof(login)).ToLowerInvariant();
        Papel = papel;
        Ativo = ativo;
        MarcarAtualizado();
    }

    /// <summary>
    /// The default of false clears the forced-change flag after an ordinary change. Passing true
    /// keeps the user required to change the password again.
    /// </summary>
    public void AlterarSenha(string senhaHash, bool exigirTrocaNoProximoLogin = false)
    {
        SenhaHash = Require(senhaHash, nameof(senhaHash));
        DeveAlterarSenha = exigirTrocaNoProximoLogin;
        MarcarAtualizado();
    }

    public void ExigirTrocaSenha()
    {
        DeveAlterarSenha = true;
        MarcarAtualizado();
    }

    /// <summary>
    /// Permission matrix: Admin passes all four checks, Operador can emit and maintain clients, and
    /// Consulta passes none. An inactive user of any role gets false from every check.
    /// </summary>
    public bool PodeEmitir() => Ativo && (Papel == PapelUsuario.Admin || Papel == PapelUsuario.Operador);

    public bool PodeManterClientes() => PodeEmitir();

    public bool PodeGerenciarUsuarios() => Ativo && Papel == PapelUsuario.Admin;

    public bool PodeConfigurar() => Ativo && Papel == PapelUsuario.Admin;

    private static string Require(string? value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"{name} é obrigatório.") : value.Trim();
}

/// <summary>Vínculo multi-tenant: usuário acessa apenas prestadores liberados.</summary>
public class UsuarioPrestador : Entity
{
    public Guid UsuarioId { get; private set; }
    public Guid PrestadorId { get; private set; }

    private UsuarioPrestador() { }

    public UsuarioPrestador(Guid usuarioId, Guid prestadorId)
    {
        // Both ids must be non-empty. The check runs before either field is assigned.
        if (usuarioId == Guid.Empty) throw new ArgumentException("Usuário inválido.");
        if (prestadorId == Guid.Empty) throw new ArgumentException("Prestador inválido.");
        UsuarioId = usuarioId;
        PrestadorId = prestadorId;
    }
}
