/*
 * Fixed snake_case strings name the requests the browser bridge accepts and the error codes it
 * returns, grouped as constants in two static classes. Because they are const, their values are
 * copied into every assembly that compiles against them. Changing a value therefore means
 * rebuilding those callers, and both ends of the bridge must still use the same text.
 */
namespace Talvino.Core.Models;

/// <summary>
/// Browser bridge action names, used as wire values.
/// </summary>
public static class BrowserBridgeActions
{
    /// <summary>
    /// Each value is its constant's name in lowercase snake_case, e.g. SaveOrUpdateEntry becomes
    /// "save_or_update_entry".
    /// </summary>
    public const string GetStatus = "get_status";
    public const string LaunchApp = "launch_app";
    public const string Pair = "pair";
    public const string RequestUnlock = "request_unlock";
    public const string LockVault = "lock_vault";
    public const string FindMatches = "find_matches";
    public const string GetCredentials = "get_credentials";
    public const string GeneratePassword = "generate_password";
    public const string SaveOrUpdateEntry = "save_or_update_entry";
    public const string GetQrPayload = "get_qr_payload";
}

/// <summary>
/// Error codes surfaced by the browser bridge. Encoded as
/// lowercase snake_case strings on the wire.
/// </summary>
public static class BrowserBridgeErrors
{
    /// <summary>The app is not running.</summary>
    public const string AppNotRunning = "app_not_running";
    /// <summary>Vault is locked.</summary>
    public const string VaultLocked = "vault_locked";
    /// <summary>The bridge is disabled.</summary>
    public const string BridgeDisabled = "bridge_disabled";
    /// <summary>Caller has no current pairing.</summary>
    public const string PairingRequired = "pairing_required";
    /// <summary>Pairing was rejected.</summary>
    public const string PairingRejected = "pairing_rejected";
    /// <summary>Pairing token was rejected.</summary>
    public const string InvalidToken = "invalid_token";
    /// <summary>The re-prompt was cancelled.</summary>
    public const string RepromptCancelled = "reprompt_cancelled";
    /// <summary>The entry referenced does not exist.</summary>
    public const string EntryNotFound = "entry_not_found";
    /// <summary>Request shape is invalid.</summary>
    public const string InvalidRequest = "invalid_request";
    /// <summary>Unexpected internal error.</summary>
    public const string InternalError = "internal_error";
}
