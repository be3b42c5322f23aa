namespace Talvino.Core.Models
{
    /// <summary>
    /// Summarizes password-health issues for a single entry.
    /// </summary>
    public sealed record PasswordAuditEntryResult(
        Guid EntryId,
        string Title,
        string Username,
        bool IsWeak,
        string WeakReason,
        bool IsReused,
        int ReuseCount,
        IReadOnlyList<string> ReusedWithTitles,
        bool IsOld,
        int AgeDays,
        int? BreachCount)
    {
        /// <summary>
        /// True when a breach count is known and greater than zero.
        /// </summary>
        public bool IsBreached => BreachCount is not null and > 0;

        /// <summary>
        /// True when at least one issue was detected.
        /// </summary>
        public bool HasAnyIssue => IsWeak || IsReused || IsOld || IsBreached;
    }
}
