/*
 * Protection of local secrets for the current Windows user: DPAPI for the protected parts of the
 * settings file and for the quick-unlock record, and a Windows Hello key credential that wraps the
 * vault key for the Windows Hello quick unlock. The credential signs a fixed challenge; the same
 * credential always gives the same signature, whose SHA-256 is the AES-GCM key that wraps the
 * vault key. The blocking members are called from thread-pool threads.
 */
using System.Security.Cryptography;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;
using Windows.Security.Cryptography;

namespace Talvino.App.Services;

public sealed class WindowsHelloService
{
    private const string CredentialName = "Talvino.QuickUnlock";
    private static readonly byte[] Entropy = "Talvino.Settings"u8.ToArray();
    private static readonly byte[] QuickUnlockEntropy = "Talvino.QuickUnlock"u8.ToArray();
    private static readonly byte[] Challenge = "Talvino.WindowsHello.WrapKey"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] ProtectBytes(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    public static byte[] UnprotectBytes(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);

    /// <summary>Whether the key made by the last CreateAndProtectWithWindowsHello is attested by a TPM.</summary>
    public bool IsLastCreatedKeyHardwareBacked { get; private set; }

    public async Task<bool> IsAvailableAsync() => await KeyCredentialManager.IsSupportedAsync();

    public async Task<bool> VerifyAsync(string prompt) =>
        await UserConsentVerifier.RequestVerificationAsync(prompt) == UserConsentVerificationResult.Verified;

    /// <summary>Creates a new Windows Hello key, replacing any earlier one, and wraps the vault key with it.</summary>
    public string CreateAndProtectWithWindowsHello(byte[] vaultKey, IntPtr hwnd, string prompt)
    {
        var created = KeyCredentialManager.RequestCreateAsync(CredentialName, KeyCredentialCreationOption.ReplaceExisting).AsTask().GetAwaiter().GetResult();
        if (created.Status != KeyCredentialStatus.Success)
        {
            throw new InvalidOperationException($"Windows Hello key creation failed: {created.Status}");
        }

        var attestation = created.Credential.GetAttestationAsync().AsTask().GetAwaiter().GetResult();
        IsLastCreatedKeyHardwareBacked = attestation.Status == KeyCredentialAttestationStatus.Success;
        return Wrap(created.Credential, vaultKey);
    }

    /// <summary>Wraps the vault key with the existing Windows Hello key.</summary>
    public string ProtectKey(byte[] vaultKey, IntPtr hwnd) => Wrap(OpenCredential(), vaultKey);

    /// <summary>
    /// The reverse of CreateAndProtectWithWindowsHello: Windows Hello verifies the user while the
    /// existing key signs the challenge, and the signature unwraps the vault key. Throws when the
    /// verification is cancelled or fails, or the wrapped key does not match.
    /// </summary>
    public byte[] UnprotectWithWindowsHello(string protectedKeyBase64)
    {
        var wrapped = Convert.FromBase64String(protectedKeyBase64);
        var vaultKey = new byte[wrapped.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(SHA256.HashData(Sign(OpenCredential())), TagSize))
        {
            aes.Decrypt(wrapped.AsSpan(0, NonceSize), wrapped.AsSpan(NonceSize + TagSize), wrapped.AsSpan(NonceSize, TagSize), vaultKey);
        }

        return vaultKey;
    }

    public void DeleteWindowsHelloKey()
    {
        try
        {
            KeyCredentialManager.DeleteAsync(CredentialName).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // There was no key to delete.
        }
    }

    /// <summary>Protects the quick-unlock record for the current user; the result is base64.</summary>
    public Task<string?> ProtectKeyAsync(byte[] data) =>
        Task.FromResult<string?>(Convert.ToBase64String(ProtectedData.Protect(data, QuickUnlockEntropy, DataProtectionScope.CurrentUser)));

    public Task<byte[]> UnprotectKeyAsync(string data) =>
        Task.FromResult(ProtectedData.Unprotect(Convert.FromBase64String(data), QuickUnlockEntropy, DataProtectionScope.CurrentUser));

    private static KeyCredential OpenCredential()
    {
        var opened = KeyCredentialManager.OpenAsync(CredentialName).AsTask().GetAwaiter().GetResult();
        if (opened.Status != KeyCredentialStatus.Success)
        {
            throw new InvalidOperationException($"Windows Hello key unavailable: {opened.Status}");
        }

        return opened.Credential;
    }

    private static byte[] Sign(KeyCredential credential)
    {
        var signed = credential.RequestSignAsync(CryptographicBuffer.CreateFromByteArray(Challenge)).AsTask().GetAwaiter().GetResult();
        if (signed.Status != KeyCredentialStatus.Success)
        {
            throw new InvalidOperationException($"Windows Hello signing failed: {signed.Status}");
        }

        CryptographicBuffer.CopyToByteArray(signed.Result, out var signature);
        return signature;
    }

    /// <summary>The wrapped key is the nonce, the tag and the ciphertext, in base64.</summary>
    private static string Wrap(KeyCredential credential, byte[] vaultKey)
    {
        var signature = Sign(credential);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var ciphertext = new byte[vaultKey.Length];
        using (var aes = new AesGcm(SHA256.HashData(signature), tag.Length))
        {
            aes.Encrypt(nonce, vaultKey, ciphertext, tag);
        }

        return Convert.ToBase64String([.. nonce, .. tag, .. ciphertext]);
    }
}
