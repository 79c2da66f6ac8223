/*
 * Reads and adds PrestadorConfig rows through EF Core. Both list methods share Consulta, which can
 * restrict to given ids and to active rows and orders by RazaoSocial. ObterAsync takes no id and
 * returns the earliest-created config, or null when there are none.
 */
using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Implementação do repositório de prestadores (EF Core).</summary>
public class PrestadorConfigRepository : IPrestadorConfigRepository
{
    /// <summary>
    /// AdicionarAsync only stages the row in this context, so it is written when the context is
    /// saved.
    /// </summary>
    private readonly AppDbContext _db;
    public PrestadorConfigRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public Task<PrestadorConfig?> ObterAsync(CancellationToken cancellationToken = default)
        => _db.PrestadorConfigs.OrderBy(x => x.CriadoEm).FirstOrDefaultAsync(cancellationToken);

    /// <inheritdoc />
    public Task<PrestadorConfig?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default)
        => _db.PrestadorConfigs.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<PrestadorConfig>> ListarAsync(
        IReadOnlyCollection<Guid>? apenasIds = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default)
        => await Consulta(apenasIds, apenasAtivos).ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Veldatec.Nfse.Application.Common.PaginaResultado<PrestadorConfig>> ListarPaginadoAsync(
        Veldatec.Nfse.Application.Common.PaginacaoRequest paginacao,
        IReadOnlyCollection<Guid>? apenasIds = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default)
        => Consulta(apenasIds, apenasAtivos).ToPaginaAsync(paginacao, cancellationToken);

    /// <inheritdoc />
    public async Task AdicionarAsync(PrestadorConfig config, CancellationToken cancellationToken = default)
        => await _db.PrestadorConfigs.AddAsync(config, cancellationToken);

    private IQueryable<PrestadorConfig> Consulta(IReadOnlyCollection<Guid>? apenasIds, bool apenasAtivos)
    {
        IQueryable<PrestadorConfig> q = _db.PrestadorConfigs.AsQueryable();
        // Null skips the id filter, while a non-null empty collection yields no rows.
        if (apenasIds is not null)
            q = q.Where(x => apenasIds.Contains(x.Id));
        // Without apenasAtivos, inactive providers are returned as well.
        if (apenasAtivos)
            q = q.Where(x => x.Ativo);
        return q.OrderBy(x => x.RazaoSocial);
    }
}
