namespace Talvino.Core.Models;

/// <summary>The app's answer to one <see cref="BrowserBridgeRequest"/>.</summary>
public sealed class BrowserBridgeResponse
{
    public string RequestId { get; set; } = string.Empty;

    public bool Ok { get; set; }

    public string? ErrorCode { get; set; }

    public string? ErrorMessage { get; set; }

    public bool UnlockRequired { get; set; }

    public bool BrowserIntegrationEnabled { get; set; }

    public bool Unlocked { get; set; }

    public bool Paired { get; set; }

    /// <summary>Set only in the answer to a pairing request that the user accepted.</summary>
    public string? SessionToken { get; set; }

    public List<BrowserMatchItem>? Matches { get; set; }

    public Guid? EntryId { get; set; }

    public string? Username { get; set; }

    /// <summary>The entry's password (get_credentials) or a generated one (generate_password).</summary>
    public string? Password { get; set; }

    public string? TotpCode { get; set; }

    public string? QrPngBase64 { get; set; }

    public static BrowserBridgeResponse Success(string requestId, bool browserIntegrationEnabled, bool unlocked, bool paired) =>
        new() { RequestId = requestId, Ok = true, BrowserIntegrationEnabled = browserIntegrationEnabled, Unlocked = unlocked, Paired = paired };

    public static BrowserBridgeResponse Failure(string requestId, string errorCode, string errorMessage, bool unlockRequired) =>
        new() { RequestId = requestId, ErrorCode = errorCode, ErrorMessage = errorMessage, UnlockRequired = unlockRequired };
}
