namespace Talvino.Core.Models;

/// <summary>
/// The decrypted vault: the JSON that the envelope's ciphertext holds.
/// </summary>
public sealed class VaultData
{
    /// <summary>Folders, in tree order.</summary>
    public List<VaultGroup> Groups { get; set; } = new();

    /// <summary>All entries; each names its folder by <see cref="VaultEntry.GroupId"/>.</summary>
    public List<VaultEntry> Entries { get; set; } = new();

    /// <summary>User-defined entry templates, shown after the built-in ones.</summary>
    public List<EntryTemplate> CustomTemplates { get; set; } = new();

    /// <summary>True in the primary vault when the envelope carries a real duress slot.</summary>
    public bool HasDuressSlot { get; set; }
}
