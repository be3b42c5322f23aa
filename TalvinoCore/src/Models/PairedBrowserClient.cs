namespace Talvino.Core.Models;

/// <summary>
/// A browser extension that the user allowed to pair. Only the SHA-256 hex of its session token is
/// kept.
/// </summary>
public sealed class PairedBrowserClient
{
    public string ClientId { get; set; } = string.Empty;

    public string ClientName { get; set; } = string.Empty;

    public string TokenHashHex { get; set; } = string.Empty;

    public DateTimeOffset PairedAt { get; set; }

    public DateTimeOffset LastUsedAt { get; set; }
}
