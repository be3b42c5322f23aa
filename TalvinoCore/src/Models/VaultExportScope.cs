namespace Talvino.Core.Models;

/// <summary>
/// Which part of the vault an export takes: all entries, one folder, the favorites or chosen entries.
/// </summary>
public sealed class VaultExportScope
{
    private VaultExportScope(VaultExportScopeKind kind, Guid? groupId, IReadOnlyCollection<Guid> entryIds, string title)
    {
        Kind = kind;
        GroupId = groupId;
        EntryIds = entryIds;
        Title = title;
    }

    public VaultExportScopeKind Kind { get; }

    public Guid? GroupId { get; }

    public IReadOnlyCollection<Guid> EntryIds { get; }

    /// <summary>Display title; empty for the all-entries scope.</summary>
    public string Title { get; }

    public static VaultExportScope All() => new(VaultExportScopeKind.All, null, [], string.Empty);

    public static VaultExportScope Folder(Guid groupId, string folderName) =>
        new(VaultExportScopeKind.Folder, groupId, [], folderName);

    public static VaultExportScope Favorites() => new(VaultExportScopeKind.Favorites, null, [], string.Empty);

    public static VaultExportScope Entries(IReadOnlyCollection<Guid> entryIds, string title) =>
        new(VaultExportScopeKind.SelectedEntries, null, entryIds, title);
}
