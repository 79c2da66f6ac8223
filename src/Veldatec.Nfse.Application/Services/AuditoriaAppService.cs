/*
 * Serves admin-only reads of the audit log. Each public method first checks the current user's
 * role and returns a failed Result for anyone else, then delegates to the repository. Date filters
 * are widened to whole days and converted to UTC. Events come back as DTOs with local times,
 * display labels for the entity and the action, and a parsed list of field changes.
 */
using System.Collections.Generic;
using System.Text.Json;
using Veldatec.Nfse.Application.Abstractions;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Application.Common;
using Veldatec.Nfse.Application.DTOs;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Application.Services;

public class AuditoriaAppService
{
    private readonly IAuditoriaRepository _auditoria;
    private readonly ICurrentUser _currentUser;

    public AuditoriaAppService(IAuditoriaRepository auditoria, ICurrentUser currentUser)
    {
        _auditoria = auditoria;
        _currentUser = currentUser;
    }

    public async Task<Result<IReadOnlyList<AuditoriaEventoDto>>> ListarAsync(
        FiltroAuditoriaRequest filtro,
        CancellationToken ct = default)
    {
        if (_currentUser.Papel != PapelUsuario.Admin)
            return Result.Fail<IReadOnlyList<AuditoriaEventoDto>>("Somente o administrador pode consultar a auditoria.");

        // The start bound is midnight of the chosen day. ToUniversalTime treats an Unspecified
        // kind as local time and leaves a Utc value unchanged.
        DateTime? de = filtro.De?.Date.ToUniversalTime();
        // Any time on the end day becomes that day's last tick, 23:59:59.9999999, so the whole day
        // is included.
        DateTime? ate = filtro.Ate?.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
        var eventos = await _auditoria.ListarAsync(
            filtro.Entidade, filtro.EntidadeId, de, ate, Math.Clamp(filtro.Limite, 1, 1000), ct);
        return Result.Ok<IReadOnlyList<AuditoriaEventoDto>>(eventos.Select(ToDto).ToList());
    }

    public async Task<Result<PaginaResultado<AuditoriaEventoDto>>> ListarPaginadoAsync(
        FiltroAuditoriaRequest filtro,
        PaginacaoRequest paginacao,
        CancellationToken ct = default)
    {
        if (_currentUser.Papel != PapelUsuario.Admin)
            return Result.Fail<PaginaResultado<AuditoriaEventoDto>>("Somente o administrador pode consultar a auditoria.");

        DateTime? de = filtro.De?.Date.ToUniversalTime();
        DateTime? ate = filtro.Ate?.Date.AddDays(1).AddTicks(-1).ToUniversalTime();
        var pagina = await _auditoria.ListarPaginadoAsync(
            paginacao, filtro.Entidade, filtro.EntidadeId, de, ate, ct);
        return Result.Ok(pagina.Map(ToDto));
    }

    public async Task<Result<IReadOnlyList<string>>> ListarEntidadesAsync(CancellationToken ct = default)
    {
        if (_currentUser.Papel != PapelUsuario.Admin)
            return Result.Fail<IReadOnlyList<string>>("Sem permissão.");
        return Result.Ok(await _auditoria.ListarEntidadesAsync(ct));
    }

    /// <summary>
    /// With the ordinal comparer, keys match exactly and case-sensitively. An entity name with no
    /// entry keeps its raw name as its label.
    /// </summary>
    private static readonly Dictionary<string, string> RotulosEntidade =
        new(StringComparer.Ordinal)
        {
            ["Usuario"] = "Operador",
            ["Cliente"] = "Tomador",
            ["PrestadorConfig"] = "Prestador",
            ["ServicoCatalogo"] = "Serviço",
            ["NotaFiscalServico"] = "Nota fiscal",
            ["UsuarioPrestador"] = "Vínculo operador/prestador",
        };

    /// <summary>
    /// Actions other than the three listed are labelled with their enum name.
    /// </summary>
    private static AuditoriaEventoDto ToDto(Domain.Entities.AuditoriaEvento e) => new(
        e.Id,
        e.OcorridoEm.ToLocalTime(),
        e.UsuarioLogin,
        e.UsuarioNome,
        e.Entidade,
        RotulosEntidade.GetValueOrDefault(e.Entidade, e.Entidade),
        e.EntidadeId,
        e.Acao,
        e.Acao switch
        {
            Domain.Enums.AuditoriaAcao.Criado => "Criado",
            Domain.Enums.AuditoriaAcao.Alterado => "Alterado",
            Domain.Enums.AuditoriaAcao.Excluido => "Excluído",
            _ => e.Acao.ToString(),
        },
        e.Resumo,
        e.AlteracoesJson,
        ParseAlteracoes(e.AlteracoesJson));

    /// <summary>
    /// Expects an object that maps each field name to an object with optional "antes" and "depois".
    /// For example, {"Nome":{"antes":"A","depois":"B"}} yields one entry (Nome, A, B). A missing or
    /// JSON-null side becomes null. A string gives its text, and other values give their raw JSON.
    /// </summary>
    private static IReadOnlyList<AuditoriaAlteracaoDto> ParseAlteracoes(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<AuditoriaAlteracaoDto>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var lista = new List<AuditoriaAlteracaoDto>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                string? antes = null;
                string? depois = null;
                if (prop.Value.TryGetProperty("antes", out var a))
                    antes = a.ValueKind == JsonValueKind.Null ? null : a.ToString();
                if (prop.Value.TryGetProperty("depois", out var d))
                    depois = d.ValueKind == JsonValueKind.Null ? null : d.ToString();
                lista.Add(new AuditoriaAlteracaoDto(prop.Name, antes, depois));
            }
            return lista;
        }
        catch
        {
            return [new AuditoriaAlteracaoDto("detalhes", json, null)];
        }
    }
}
