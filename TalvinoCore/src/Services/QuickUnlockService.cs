/*
 * Protects a 32-byte vault key under a PIN and stores the quick-unlock settings on disk.
 * CreatePinProtection derives a key from the PIN with a fresh salt, seals the vault key with
 * AES-GCM and returns the pieces as Base64 in a PinProtectionData. TryUnlockWithPin reverses that
 * and counts failures in the same object, which it changes in place but never writes to disk. Load
 * and Save handle the settings as plain JSON, while SaveProtectedAsync and LoadProtectedAsync pass
 * the JSON bytes through caller-supplied protect and unprotect callbacks. Every file method
 * defaults to one path under the local application data folder, and both save methods delete that
 * file when no unlock method is set.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

/// <summary>
/// Outcome of one PIN attempt: VaultKey is set only on success, and WipedDueToMaxAttempts is a flag
/// for the caller, since TryUnlockWithPin itself deletes nothing.
/// </summary>
public sealed class PinUnlockResult
{
    public bool Success { get; init; }

    public byte[]? VaultKey { get; init; }

    public int RemainingAttempts { get; init; }

    public bool WipedDueToMaxAttempts { get; init; }

    public string? ErrorMessage { get; init; }
}

public sealed class QuickUnlockService
{
    public const int MaxPinAttempts = 5;
    public const int MinPinLength = 6;
    public const int MaxPinLength = 32;
    /// <summary>
    /// Bound into AES-GCM as associated data, so a ciphertext decrypts only when the same bytes are
    /// given again; changing this value makes every stored PIN record fail as if the PIN were
    /// wrong.
    /// </summary>
    private static readonly byte[] PinAssociatedData = Encoding.UTF8.GetBytes("talvino-pin-v1");
    /// <summary>
    /// The camel-case naming applies to both the plain and the protected JSON forms, so the
    /// property names inside stored files follow this setting.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly CryptoService _crypto = new();

    public static string GetDefaultPath()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Talvino", "quick_unlock.json");
    }

    public static bool IsValidPinFormat(string pin, out string validationError)
    {
        // Null, empty and whitespace-only PINs all get the enter-PIN message before the length is
        // checked.
        if (string.IsNullOrWhiteSpace(pin))
        {
            validationError = Strings.Get("Pin_EnterPin");
            return false;
        }

        // Length counts UTF-16 chars, so a 6-digit PIN passes while a 5-digit or 33-character one
        // fails.
        if (pin.Length < MinPinLength || pin.Length > MaxPinLength)
        {
            validationError = Strings.Format("Pin_LengthRange", MinPinLength, MaxPinLength);
            return false;
        }

        validationError = null;
        return true;
    }

    public PinProtectionData CreatePinProtection(string pin, byte[] vaultKey, KdfParameters? kdfParams = null)
    {
        if (!IsValidPinFormat(pin, out string validationError))
        {
            throw new ArgumentException(validationError, nameof(pin));
        }

        ArgumentNullException.ThrowIfNull(vaultKey);
        // Only a 32-byte key is accepted; GCM ciphertext has the same length as its plaintext, so
        // the ciphertext buffer below is sized from it.
        if (vaultKey.Length != CryptoService.KeySize)
        {
            throw new ArgumentException("Vault key must be 32 bytes.", nameof(vaultKey));
        }

        // A fresh salt here and a fresh 12-byte nonce below on every call make two protections of
        // the same PIN and key differ completely, so a nonce is not reused under the same derived
        // key.
        byte[] salt = _crypto.GenerateSalt();
        // The KDF settings used are stored in the result, so unlocking derives with these exact
        // settings rather than whatever new KdfParameters() gives at that time.
        KdfParameters parameters = kdfParams ?? new KdfParameters();
        byte[] pinDerivedKey = _crypto.DeriveKey(pin, salt, parameters);
        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        byte[] tag = new byte[16];
        byte[] ciphertext = new byte[vaultKey.Length];

        try
        {
            // The 16-byte tag size matches the tag buffer; decrypting with a wrong key or altered
            // data fails on this tag.
            using var aesGcm = new AesGcm(pinDerivedKey, AesGcm.TagByteSizes.MaxSize);
            aesGcm.Encrypt(nonce, vaultKey, ciphertext, tag, PinAssociatedData);

            return new PinProtectionData
            {
                Salt = Convert.ToBase64String(salt),
                KdfParams = parameters,
                Nonce = Convert.ToBase64String(nonce),
                Tag = Convert.ToBase64String(tag),
                Ciphertext = Convert.ToBase64String(ciphertext),
                FailedAttempts = 0
            };
        }
        finally
        {
            // Runs even if encryption throws, so the derived key is cleared on every exit path.
            CryptographicOperations.ZeroMemory(pinDerivedKey);
        }
    }

    public PinUnlockResult TryUnlockWithPin(string pin, PinProtectionData data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Checked before any key derivation, so once the limit is reached no PIN is tried and the
        // counter stays where it is.
        if (data.FailedAttempts >= MaxPinAttempts)
        {
            return new PinUnlockResult
            {
                Success = false,
                RemainingAttempts = 0,
                WipedDueToMaxAttempts = true,
                ErrorMessage = Strings.Get("Pin_MaxAttemptsExceeded")
            };
        }

        // An empty PIN returns without touching FailedAttempts; for example, with 2 failures it
        // reports 3 remaining.
        if (string.IsNullOrEmpty(pin))
        {
            return new PinUnlockResult
            {
                Success = false,
                RemainingAttempts = Math.Max(0, MaxPinAttempts - data.FailedAttempts),
                ErrorMessage = Strings.Get("Pin_EnterPin")
            };
        }

        byte[]? pinDerivedKey = null;
        try
        {
            byte[] salt = Convert.FromBase64String(data.Salt);
            byte[] nonce = Convert.FromBase64String(data.Nonce);
            byte[] tag = Convert.FromBase64String(data.Tag);
            byte[] ciphertext = Convert.FromBase64String(data.Ciphertext);
            byte[] plaintext = new byte[ciphertext.Length];

            pinDerivedKey = _crypto.DeriveKey(pin, salt, data.KdfParams);
            using var aesGcm = new AesGcm(pinDerivedKey, AesGcm.TagByteSizes.MaxSize);
            // A wrong PIN yields a different derived key, so the tag check fails and throws a
            // CryptographicException, which the first catch below handles.
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext, PinAssociatedData);

            // Only the in-memory object is reset; the reset persists only if the caller saves it.
            data.FailedAttempts = 0;
            return new PinUnlockResult
            {
                Success = true,
                VaultKey = plaintext,
                RemainingAttempts = MaxPinAttempts
            };
        }
        catch (CryptographicException)
        {
            // Each wrong PIN adds one failure. Starting from 3: the next makes 4 with 1 remaining,
            // and the one after makes 5 with 0 remaining and wiped set to true.
            data.FailedAttempts++;
            int remaining = Math.Max(0, MaxPinAttempts - data.FailedAttempts);
            bool wiped = data.FailedAttempts >= MaxPinAttempts;
            return new PinUnlockResult
            {
                Success = false,
                RemainingAttempts = remaining,
                WipedDueToMaxAttempts = wiped,
                ErrorMessage = wiped
                    ? Strings.Get("Pin_WipedUseMasterPassword")
                    : Strings.Format("Pin_InvalidRemaining", remaining)
            };
        }
        catch (FormatException)
        {
            // Undecodable Base64 leaves the record unusable, so it is reported like a lockout with
            // no attempts left, while FailedAttempts is not changed.
            return new PinUnlockResult
            {
                Success = false,
                RemainingAttempts = 0,
                WipedDueToMaxAttempts = true,
                ErrorMessage = Strings.Get("Pin_CorruptedData")
            };
        }
        finally
        {
            // Still null when Base64 decoding failed before derivation, so there is nothing to
            // clear.
            if (pinDerivedKey is not null)
            {
                CryptographicOperations.ZeroMemory(pinDerivedKey);
            }
        }
    }

    internal QuickUnlockData Load(string? path = null)
    {
        string targetPath = path ?? GetDefaultPath();
        // A missing, unreadable or unparsable file, or a JSON null, yields empty settings rather
        // than an error.
        if (!File.Exists(targetPath))
        {
            return new QuickUnlockData();
        }

        try
        {
            string json = File.ReadAllText(targetPath);
            return JsonSerializer.Deserialize<QuickUnlockData>(json, JsonOptions) ?? new QuickUnlockData();
        }
        catch
        {
            return new QuickUnlockData();
        }
    }

    internal void Save(QuickUnlockData data, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        string targetPath = path ?? GetDefaultPath();
        // With neither Pin nor WindowsHelloProtectedKeyBase64 set, the file is removed instead of
        // being written.
        if (data.Pin is null && string.IsNullOrEmpty(data.WindowsHelloProtectedKeyBase64))
        {
            Delete(targetPath);
            return;
        }

        // GetDirectoryName gives an empty string for a bare file name, and then no directory is
        // created.
        string directory = Path.GetDirectoryName(targetPath)!;
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(data, JsonOptions);
        File.WriteAllText(targetPath, json);
    }

    public async Task SaveProtectedAsync(QuickUnlockData data, Func<byte[], Task<string?>> protectAsync, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(protectAsync);

        string targetPath = path ?? GetDefaultPath();
        if (data.Pin is null && string.IsNullOrEmpty(data.WindowsHelloProtectedKeyBase64))
        {
            Delete(targetPath);
            return;
        }

        string directory = Path.GetDirectoryName(targetPath)!;
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Serialized straight to bytes so the plaintext JSON can be zeroed afterwards, which a
        // string would not allow.
        byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(data, JsonOptions);
        try
        {
            // A null payload means protection failed; it throws before any write, so the previous
            // file stays as it was.
            string protectedPayload = await protectAsync(jsonBytes).ConfigureAwait(false) ?? throw new CryptographicException();
            // The payload goes to a side file that is then moved over the target, so a failure
            // during the write leaves the previous file as it was.
            string tempPath = targetPath + ".tmp";
            await File.WriteAllTextAsync(tempPath, protectedPayload).ConfigureAwait(false);
            File.Move(tempPath, targetPath, overwrite: true);
        }
        finally
        {
            // Clears the plaintext JSON even when the callback or the file write throws.
            CryptographicOperations.ZeroMemory(jsonBytes);
        }
    }

    public async Task<QuickUnlockData> LoadProtectedAsync(Func<string, Task<byte[]>> unprotectAsync, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(unprotectAsync);
        string targetPath = path ?? GetDefaultPath();
        if (!File.Exists(targetPath))
        {
            return new QuickUnlockData();
        }

        try
        {
            // The file holds the protect callback's text output. It is trimmed so stray whitespace
            // does not reach unprotect, and a blank file counts as having no settings.
            string payload = (await File.ReadAllTextAsync(targetPath).ConfigureAwait(false)).Trim();
            if (string.IsNullOrEmpty(payload))
            {
                return new QuickUnlockData();
            }

            byte[] jsonBytes = await unprotectAsync(payload).ConfigureAwait(false);
            try
            {
                return JsonSerializer.Deserialize<QuickUnlockData>(jsonBytes, JsonOptions) ?? new QuickUnlockData();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(jsonBytes);
            }
        }
        catch
        {
            // Any failure, including an unprotect callback that rejects the payload, falls back to
            // empty settings, the same as a missing file.
            return new QuickUnlockData();
        }
    }

    public void Delete(string? path = null)
    {
        string targetPath = path ?? GetDefaultPath();
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }
    }
}
