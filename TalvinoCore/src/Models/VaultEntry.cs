namespace Talvino.Core.Models;

/// <summary>
/// One stored credential with its standard fields, custom fields and password history.
/// </summary>
public sealed class VaultEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Folder of the entry; null when it stands in no folder.</summary>
    public Guid? GroupId { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    /// <summary>Optional icon name. Null/empty = default entry icon.</summary>
    public string? IconName { get; set; }

    public string? IconColor { get; set; }

    /// <summary>Order among the entries of the same folder. Lower comes first.</summary>
    public int SortIndex { get; set; }

    public bool IsFavorite { get; set; }

    /// <summary>Order in the favorites list. Lower comes first.</summary>
    public int? FavoriteSortIndex { get; set; }

    /// <summary>Base32 secret or otpauth:// URI.</summary>
    public string? TotpSecret { get; set; }

    /// <summary>Template id; null means the login template.</summary>
    public string? EntryType { get; set; }

    public List<CustomField> CustomFields { get; set; } = new();

    public List<PasswordHistoryEntry> PasswordHistory { get; set; } = new();

    public bool RequireMasterPasswordReprompt { get; set; }

    public bool AutoTypeEnabled { get; set; } = true;

    /// <summary>Custom auto-type sequence; empty means the default one.</summary>
    public string AutoTypeSequence { get; set; } = string.Empty;

    public string AutoTypeWindowTitlePattern { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// A password that an entry held before it was changed.
/// </summary>
public sealed class PasswordHistoryEntry
{
    public string Password { get; set; } = string.Empty;

    public DateTimeOffset ChangedAt { get; set; } = DateTimeOffset.UtcNow;
}
