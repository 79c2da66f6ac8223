/*
 * Loads, lists and adds Cliente rows through the EF Core context. Both list methods share
 * Consulta, which applies the active-only and text filters and orders by Nome. AdicionarAsync only
 * stages the entity in the context, so the row is written when the context is saved.
 */
using Microsoft.EntityFrameworkCore;
using Veldatec.Nfse.Application.Abstractions.Repositories;
using Veldatec.Nfse.Domain.Entities;

namespace Veldatec.Nfse.Infrastructure.Persistence.Repositories;

/// <summary>Implementação do repositório de clientes (EF Core).</summary>
public class ClienteRepository : IClienteRepository
{
    private readonly AppDbContext _db;
    public ClienteRepository(AppDbContext db) => _db = db;

    /// <inheritdoc />
    public Task<Cliente?> ObterPorIdAsync(Guid id, CancellationToken cancellationToken = default)
        => _db.Clientes.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);

    /// <inheritdoc />
    public Task<Cliente?> ObterPorDocumentoAsync(string documento, CancellationToken cancellationToken = default)
        => _db.Clientes.FirstOrDefaultAsync(x => x.Documento == documento, cancellationToken);

    /// <inheritdoc />
    public async Task<IReadOnlyList<Cliente>> ListarAsync(
        string? filtro = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default)
        => await Consulta(filtro, apenasAtivos).ToListAsync(cancellationToken);

    /// <inheritdoc />
    public Task<Veldatec.Nfse.Application.Common.PaginaResultado<Cliente>> ListarPaginadoAsync(
        Veldatec.Nfse.Application.Common.PaginacaoRequest paginacao,
        string? filtro = null,
        bool apenasAtivos = false,
        CancellationToken cancellationToken = default)
        => Consulta(filtro, apenasAtivos).ToPaginaAsync(paginacao, cancellationToken);

    /// <inheritdoc />
    public async Task AdicionarAsync(Cliente cliente, CancellationToken cancellationToken = default)
        => await _db.Clientes.AddAsync(cliente, cancellationToken);

    private IQueryable<Cliente> Consulta(string? filtro, bool apenasAtivos)
    {
        IQueryable<Cliente> q = _db.Clientes.AsQueryable();
        // Without apenasAtivos, inactive clients are returned as well.
        if (apenasAtivos) q = q.Where(x => x.Ativo);
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The term is trimmed and lowercased for the case-insensitive name matches, and its
            // digits are pulled out for the document match. " 12.345/0001 " gives digits
            // "123450001", while "Acme" gives an empty string, which switches the Documento clause
            // off so that Contains("") cannot match every row.
            var f = filtro.Trim().ToLower();
            var digits = new string(f.Where(char.IsDigit).ToArray());
            q = q.Where(x =>
                x.Nome.ToLower().Contains(f) ||
                (!string.IsNullOrEmpty(digits) && x.Documento.Contains(digits)) ||
                (x.NomeFantasia != null && x.NomeFantasia.ToLower().Contains(f)));
        }
        return q.OrderBy(x => x.Nome);
    }
}
