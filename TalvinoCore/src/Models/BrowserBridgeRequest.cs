namespace Talvino.Core.Models;

/// <summary>A message from the browser extension to the app.</summary>
public sealed class BrowserBridgeRequest
{
    public string RequestId { get; set; } = string.Empty;

    public string? ClientId { get; set; }

    public string? ClientName { get; set; }

    /// <summary>The token that pairing gave the client; every action but pair, get_status, launch_app and request_unlock needs it.</summary>
    public string? SessionToken { get; set; }

    public string? Action { get; set; }

    /// <summary>The tab's URL (find_matches, save_or_update_entry).</summary>
    public string? Url { get; set; }

    /// <summary>The entry (get_credentials, get_qr_payload, save_or_update_entry to update).</summary>
    public Guid? EntryId { get; set; }

    public string? Title { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    /// <summary>The length of a generated password (generate_password).</summary>
    public int? Length { get; set; }
}
