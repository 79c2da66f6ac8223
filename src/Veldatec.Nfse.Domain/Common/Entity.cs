/*
 * Base for every domain entity: each instance gets a new Guid and UTC creation time when
 * constructed, and subclasses stamp AtualizadoEm through MarcarAtualizado.
 */
namespace Veldatec.Nfse.Domain.Common;

public abstract class Entity
{
    public Guid Id { get; protected set; } = Guid.NewGuid();
    public DateTime CriadoEm { get; protected set; } = DateTime.UtcNow;
    public DateTime? AtualizadoEm { get; protected set; }

    protected Entity() { }

    protected void MarcarAtualizado() => AtualizadoEm = DateTime.UtcNow;
}
