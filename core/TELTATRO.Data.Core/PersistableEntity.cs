namespace TELTATRO.Data.Core;

/// <summary>Base of every stored entity: the id its row is keyed by.</summary>
public abstract class PersistableEntity
{
    public Guid _id { get; set; }
}
