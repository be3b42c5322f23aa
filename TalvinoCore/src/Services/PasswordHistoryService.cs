/*
 * Keeps each entry's earlier passwords, newest first.
 */
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class PasswordHistoryService
{
    /// <summary>
    /// Puts the replaced password first. When the newest item already holds it, as when the
    /// browser bridge and the next save both record one change, the history stays as it is.
    /// </summary>
    public void RecordPasswordChange(VaultEntry entry, string previousPassword)
    {
        ArgumentNullException.ThrowIfNull(entry);
        if (string.IsNullOrEmpty(previousPassword)) return;
        if (entry.PasswordHistory.Count > 0 && string.Equals(entry.PasswordHistory[0].Password, previousPassword, StringComparison.Ordinal)) return;

        entry.PasswordHistory.Insert(0, new PasswordHistoryEntry { Password = previousPassword, ChangedAt = DateTimeOffset.UtcNow });
    }

    /// <summary>
    /// Makes the chosen old password current again. False when it already is. The replaced
    /// password is recorded when the vault is next saved.
    /// </summary>
    public bool RestorePassword(VaultEntry entry, PasswordHistoryEntry historyEntry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(historyEntry);
        if (string.Equals(entry.Password, historyEntry.Password, StringComparison.Ordinal)) return false;

        entry.Password = historyEntry.Password;
        return true;
    }

    public void ClearHistory(VaultEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        entry.PasswordHistory.Clear();
    }
}
