namespace Talvino.Core.Models;

/// <summary>
/// A folder in the vault; nested folders are held in <see cref="Children"/>.
/// </summary>
public sealed class VaultGroup
{
    /// <summary>Optional icon name. Null/empty = default folder icon.</summary>
    public string? IconName { get; set; }

    /// <summary>Tree-sibling order. Lower comes first.</summary>
    public int SortIndex { get; set; }

    /// <summary>Unique identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Child folders.</summary>
    public List<VaultGroup> Children { get; set; } = new();
}
