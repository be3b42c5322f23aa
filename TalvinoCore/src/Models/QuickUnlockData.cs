namespace Talvino.Core.Models;

/// <summary>
/// Quick-unlock settings kept on disk: the PIN-sealed vault key and the Windows Hello-protected key.
/// </summary>
public sealed class QuickUnlockData
{
    /// <summary>Null when no PIN is set.</summary>
    public PinProtectionData? Pin { get; set; }

    /// <summary>Vault key protected by Windows Hello, Base64; null when it is off.</summary>
    public string? WindowsHelloProtectedKeyBase64 { get; set; }
}

/// <summary>
/// The vault key sealed with AES-GCM under a key derived from the PIN; byte fields are Base64.
/// </summary>
public sealed class PinProtectionData
{
    public string Salt { get; set; } = string.Empty;

    public KdfParameters KdfParams { get; set; } = new();

    public string Nonce { get; set; } = string.Empty;

    public string Tag { get; set; } = string.Empty;

    public string Ciphertext { get; set; } = string.Empty;

    /// <summary>Wrong PINs in a row; at QuickUnlockService.MaxPinAttempts the PIN is wiped.</summary>
    public int FailedAttempts { get; set; }
}
