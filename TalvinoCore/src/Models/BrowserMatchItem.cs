namespace Talvino.Core.Models;

/// <summary>
/// An entry offered to the browser extension for a tab, without its secrets.
/// </summary>
public sealed class BrowserMatchItem
{
    public Guid Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public bool HasTotp { get; set; }

    public bool RequiresReprompt { get; set; }

    /// <summary>100 same host, 85 related host, 70 shared primary domain, 50 search-only.</summary>
    public int Score { get; set; }

    public string MatchReason { get; set; } = string.Empty;
}
