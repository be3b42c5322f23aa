namespace Talvino.Core.Models;

/// <summary>
/// An incoming entry that matches an existing one, by id or, when asked, by title, username and URL.
/// </summary>
public sealed record ImportConflict(VaultEntry Existing, VaultEntry Incoming);

/// <summary>
/// What an import would do, worked out before anything is changed.
/// </summary>
public sealed class ImportAnalysis
{
    public required VaultData IncomingVault { get; init; }

    /// <summary>Incoming entries that match no existing entry.</summary>
    public List<VaultEntry> NewEntries { get; } = new();

    public List<ImportConflict> Conflicts { get; } = new();

    /// <summary>New entries whose title an existing entry already uses.</summary>
    public int TitleConflictEntryCount { get; set; }

    public int TotalIncomingEntries => IncomingVault.Entries.Count;

    public int NewEntryCount => NewEntries.Count;

    public int DuplicateEntryCount => Conflicts.Count;

    public bool HasConflicts => Conflicts.Count > 0;
}

/// <summary>
/// Counts of what an import did.
/// </summary>
public sealed class ImportApplyResult
{
    public int AddedCount { get; set; }

    public int OverwrittenCount { get; set; }

    public int DuplicatedCount { get; set; }

    public int SkippedCount { get; set; }

    /// <summary>Entries left out because the shareware entry limit was reached.</summary>
    public int LimitSkippedCount { get; set; }
}
