using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Veldatec.Nfse.Domain.Common;
using Veldatec.Nfse.Domain.Entities;
using Veldatec.Nfse.Domain.Enums;

namespace Veldatec.Nfse.Infrastructure.Persistence;

/// <summary>
/// Turns the pending changes of a save into audit events: one per added, modified or deleted
/// entity, never for AuditoriaEvento itself.
/// </summary>
public static class AuditoriaChangeCapture
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// AlteracoesJson has the form {"Campo": {"antes": ..., "depois": ...}}: on creation the fields
    /// with a value, on deletion the fields it had, on change only the fields whose value differs.
    /// Fields of an owned Endereco appear as "Endereco.Campo" on the owner's event.
    /// </summary>
    public static IReadOnlyList<AuditoriaEvento> Capturar(ChangeTracker changeTracker, Guid? usuarioId, string? login, string? nome)
    {
        // Runs before the base save, which would otherwise detect the changes only afterwards.
        changeTracker.DetectChanges();
        var entradas = changeTracker.Entries().ToList();
        var eventos = new List<AuditoriaEvento>();

        foreach (var entrada in entradas.Where(e => e.Entity is Entity and not AuditoriaEvento))
        {
            var id = ((Entity)entrada.Entity).Id;
            var alteracoes = new Dictionary<string, object?>();
            Comparar(entrada, entrada, entrada.State, "", alteracoes);

            foreach (var referencia in entrada.References.Where(r => r.Metadata.TargetEntityType.IsOwned() && r.TargetEntry is not null))
            {
                var atual = referencia.TargetEntry!;
                // A replaced owned value shows as the new one Added and the old one Deleted under
                // the same owner key; the two are compared field by field.
                var anterior = entradas.FirstOrDefault(o => o.State == EntityState.Deleted && o.Metadata == atual.Metadata
                    && Equals(o.Properties.First(p => p.Metadata.IsPrimaryKey()).CurrentValue, id));
                if (atual.State == EntityState.Added && anterior is not null)
                    Comparar(anterior, atual, EntityState.Modified, referencia.Metadata.Name + ".", alteracoes);
                else
                    Comparar(atual, atual, atual.State, referencia.Metadata.Name + ".", alteracoes);
            }

            var acao = entrada.State switch
            {
                EntityState.Added => AuditoriaAcao.Criado,
                EntityState.Deleted => AuditoriaAcao.Excluido,
                // An owner whose own columns did not change still counts as changed when its owned
                // value did.
                _ => alteracoes.Count > 0 ? AuditoriaAcao.Alterado : (AuditoriaAcao?)null,
            };
            if (acao is null)
                continue;

            var entidade = entrada.Metadata.ClrType.Name;
            var resumo = acao switch
            {
                AuditoriaAcao.Criado => $"{entidade} criado.",
                AuditoriaAcao.Excluido => $"{entidade} excluído.",
                _ => $"{entidade} alterado: {string.Join(", ", alteracoes.Keys)}.",
            };
            eventos.Add(new AuditoriaEvento(usuarioId, login, nome, entidade, id, acao.Value, resumo,
                alteracoes.Count == 0 ? null : JsonSerializer.Serialize(alteracoes, Json)));
        }

        return eventos;
    }

    /// <summary>
    /// Reads antes from the original values of one entry and depois from the current values of the
    /// other (the same entry unless an owned value was replaced). Key and shadow columns are
    /// skipped, and equal values are not a change.
    /// </summary>
    private static void Comparar(EntityEntry origem, EntityEntry destino, EntityState estado, string prefixo,
        Dictionary<string, object?> alteracoes)
    {
        if (estado is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
            return;

        foreach (var p in destino.Properties.Where(p => !p.Metadata.IsPrimaryKey() && !p.Metadata.IsShadowProperty()))
        {
            var antes = estado == EntityState.Added ? null : origem.Property(p.Metadata.Name).OriginalValue;
            var depois = estado == EntityState.Deleted ? null : p.CurrentValue;
            if (!Equals(antes, depois))
                alteracoes[prefixo + p.Metadata.Name] = new { antes, depois };
        }
    }
}
