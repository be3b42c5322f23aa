namespace Talvino.Core.Models;

/// <summary>
/// Result of one local audit run over every entry that has a password.
/// </summary>
public sealed class PasswordAuditSummary
{
    public required IReadOnlyList<PasswordAuditEntryResult> Results { get; init; }

    public int EntriesWithPasswords => Results.Count;

    public int WeakCount => Results.Count(r => r.IsWeak);

    public int ReusedCount => Results.Count(r => r.IsReused);

    public int OldCount => Results.Count(r => r.IsOld);

    /// <summary>Null until a breach check has run.</summary>
    public int? BreachedCount => BreachCheckAt is null ? null : Results.Count(r => r.IsBreached);

    public int TotalIssueEntries => Results.Count(r => r.HasAnyIssue);

    public DateTimeOffset LocalAuditAt { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset? BreachCheckAt { get; init; }
}
