/*
 * Records one audit event about another entity, identified by its type name and Guid, together
 * with the acting user, the action, a summary and an optional JSON of the changes. Every value is
 * set once in the public constructor. The private parameterless constructor leaves the defaults in
 * place.
 */
using Veldatec.Nfse.Domain.Common;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Domain.Entities;

/// <summary>Rastro de alterações para compliance.</summary>
public class AuditoriaEvento : Entity
{
    public Guid? UsuarioId { get; private set; }
    public string UsuarioLogin { get; private set; } = "sistema";
    public string? UsuarioNome { get; private set; }
    public string Entidade { get; private set; } = string.Empty;
    public Guid EntidadeId { get; private set; }
    public AuditoriaAcao Acao { get; private set; }
    public string Resumo { get; private set; } = string.Empty;
    public string? AlteracoesJson { get; private set; }
    public DateTime OcorridoEm { get; private set; } = DateTime.UtcNow;

    private AuditoriaEvento() { }

    public AuditoriaEvento(
        Guid? usuarioId, string? usuarioLogin, string? usuarioNome,
        string entidade, Guid entidadeId, AuditoriaAcao acao,
        string resumo, string? alteracoesJson)
    {
        UsuarioId = usuarioId;
        // A null or blank login is stored as "sistema", so an event with no user still carries a
        // login. Any other login is trimmed.
        UsuarioLogin = string.IsNullOrWhiteSpace(usuarioLogin) ? "sistema" : usuarioLogin!.Trim();
        UsuarioNome = usuarioNome?.Trim();
        Entidade = entidade;
        EntidadeId = entidadeId;
        Acao = acao;
        Resumo = resumo;
        AlteracoesJson = alteracoesJson;
        OcorridoEm = DateTime.UtcNow;
    }
}
