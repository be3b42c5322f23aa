/*
 * Key derivation and vault encryption. A key is derived from a password with Argon2id under the
 * envelope's KdfParameters; the vault JSON is sealed with AES-256-GCM (12-byte nonce, 16-byte tag).
 * Salt, nonce, tag and ciphertext are stored as Base64. An envelope may carry a secondary slot:
 * either the duress vault, sealed under the duress password, or a dummy slot of random bytes of
 * the same shape, so the file does not tell whether a duress password exists. Envelopes written
 * with a secondary slot get version 3; version 2 is the older format whose slot was always real.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class CryptoService
{
    public const int KeySize = 32;
    public const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int SlotVersion = 3;

    private static readonly JsonSerializerOptions CompactJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
    };

    public byte[] GenerateSalt() => RandomNumberGenerator.GetBytes(SaltSize);

    public byte[] DeriveKey(string password, byte[] salt, KdfParameters? kdfParams)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(salt);
        var parameters = kdfParams ?? new KdfParameters();
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        try
        {
            using var argon2 = new Argon2id(passwordBytes)
            {
                Salt = salt,
                MemorySize = parameters.MemorySizeKb,
                Iterations = parameters.Iterations,
                DegreeOfParallelism = parameters.DegreeOfParallelism
            };
            return argon2.GetBytes(KeySize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    public bool VerifyMasterPassword(string password, byte[] expectedKey, byte[] salt, KdfParameters? kdfParams)
    {
        var key = DeriveKey(password, salt, kdfParams);
        try
        {
            return CryptographicOperations.FixedTimeEquals(key, expectedKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public EncryptedVaultEnvelope EncryptVault(VaultData data, byte[] key, byte[] salt, KdfParameters? kdfParams, EncryptedVaultSlot? secondarySlot = null)
        => Seal(JsonSerializer.SerializeToUtf8Bytes(data), key, salt, kdfParams, secondarySlot);

    /// <summary>
    /// Seals a one-entry vault whose JSON leaves out default values, so it fits a wallet-sized QR
    /// code; <see cref="DecryptVault"/> reads it like any vault.
    /// </summary>
    public EncryptedVaultEnvelope EncryptCompactWalletEntry(VaultEntry entry, byte[] key, byte[] salt, KdfParameters? kdfParams)
    {
        var compact = new VaultEntry
        {
            Id = Guid.Empty,
            Title = entry.Title,
            Username = entry.Username,
            Password = entry.Password,
            Url = entry.Url,
            TotpSecret = entry.TotpSecret,
            EntryType = entry.EntryType,
            CustomFields = entry.CustomFields.Select(f => new CustomField { Id = Guid.Empty, Name = f.Name, Value = f.Value, IsHidden = f.IsHidden }).ToList(),
            AutoTypeEnabled = false,
            CreatedAt = default,
            UpdatedAt = default
        };
        var data = new VaultData { Entries = [compact] };
        return Seal(JsonSerializer.SerializeToUtf8Bytes(data, CompactJsonOptions), key, salt, kdfParams, null);
    }

    /// <summary>Throws <see cref="CryptographicException"/> when the key does not open the envelope.</summary>
    public VaultData DecryptVault(EncryptedVaultEnvelope envelope, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        return Open(envelope.Nonce, envelope.Tag, envelope.Ciphertext, key);
    }

    /// <summary>
    /// Tries the primary slot, then the secondary one, each with its own salt and KDF parameters.
    /// Throws <see cref="CryptographicException"/> when the password opens neither.
    /// </summary>
    public VaultUnlockResult UnlockWithPassword(EncryptedVaultEnvelope envelope, string password)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var salt = Convert.FromBase64String(envelope.Salt);
        var key = DeriveKey(password, salt, envelope.KdfParams);
        try
        {
            return new VaultUnlockResult(DecryptVault(envelope, key), key, salt, envelope.KdfParams, VaultSlotKind.Primary);
        }
        catch (CryptographicException) when (envelope.SecondarySlot is not null)
        {
            CryptographicOperations.ZeroMemory(key);
        }

        var slot = envelope.SecondarySlot;
        var slotSalt = Convert.FromBase64String(slot.Salt);
        var slotKey = DeriveKey(password, slotSalt, slot.KdfParams);
        try
        {
            var data = Open(slot.Nonce, slot.Tag, slot.Ciphertext, slotKey);
            return new VaultUnlockResult(data, slotKey, slotSalt, slot.KdfParams, VaultSlotKind.Duress);
        }
        catch
        {
            CryptographicOperations.ZeroMemory(slotKey);
            throw;
        }
    }

    public EncryptedVaultSlot EncryptSecondarySlot(VaultData data, byte[] key, byte[] salt, KdfParameters? kdfParams, int version)
    {
        var sealedData = Seal(JsonSerializer.SerializeToUtf8Bytes(data), key, salt, kdfParams, null);
        return new EncryptedVaultSlot
        {
            Version = version,
            KdfParams = sealedData.KdfParams,
            Salt = sealedData.Salt,
            Nonce = sealedData.Nonce,
            Tag = sealedData.Tag,
            Ciphertext = sealedData.Ciphertext
        };
    }

    /// <summary>A slot of random bytes that no password opens.</summary>
    public EncryptedVaultSlot CreateDummySecondarySlot(KdfParameters? kdfParams)
    {
        return new EncryptedVaultSlot
        {
            Version = SlotVersion,
            KdfParams = kdfParams ?? new KdfParameters(),
            Salt = Convert.ToBase64String(GenerateSalt()),
            Nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(NonceSize)),
            Tag = Convert.ToBase64String(RandomNumberGenerator.GetBytes(TagSize)),
            Ciphertext = Convert.ToBase64String(RandomNumberGenerator.GetBytes(256 + RandomNumberGenerator.GetInt32(1024)))
        };
    }

    /// <summary>
    /// Re-encrypts the slot that the session opened and keeps the other one as it is.
    /// </summary>
    public EncryptedVaultEnvelope UpdateEnvelopeSlot(EncryptedVaultEnvelope existing, VaultData data, byte[] key, byte[] salt, KdfParameters? kdfParams, VaultSlotKind slotKind)
    {
        ArgumentNullException.ThrowIfNull(existing);
        if (slotKind == VaultSlotKind.Primary)
        {
            return EncryptVault(data, key, salt, kdfParams, existing.SecondarySlot);
        }

        var slot = EncryptSecondarySlot(data, key, salt, kdfParams, existing.SecondarySlot?.Version ?? SlotVersion);
        return new EncryptedVaultEnvelope
        {
            Version = existing.Version,
            Kdf = existing.Kdf,
            KdfParams = existing.KdfParams,
            Salt = existing.Salt,
            Nonce = existing.Nonce,
            Tag = existing.Tag,
            Ciphertext = existing.Ciphertext,
            SecondarySlot = slot
        };
    }

    private static EncryptedVaultEnvelope Seal(byte[] plaintext, byte[] key, byte[] salt, KdfParameters? kdfParams, EncryptedVaultSlot? secondarySlot)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(salt);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var ciphertext = new byte[plaintext.Length];
        try
        {
            using var aesGcm = new AesGcm(key, TagSize);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }

        return new EncryptedVaultEnvelope
        {
            Version = secondarySlot is null ? 1 : SlotVersion,
            KdfParams = kdfParams ?? new KdfParameters(),
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            Ciphertext = Convert.ToBase64String(ciphertext),
            SecondarySlot = secondarySlot
        };
    }

    private static VaultData Open(string nonceBase64, string tagBase64, string ciphertextBase64, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        byte[] nonce, tag, ciphertext;
        try
        {
            nonce = Convert.FromBase64String(nonceBase64);
            tag = Convert.FromBase64String(tagBase64);
            ciphertext = Convert.FromBase64String(ciphertextBase64);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }

        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var aesGcm = new AesGcm(key, tag.Length);
            aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return JsonSerializer.Deserialize<VaultData>(plaintext) ?? throw new CryptographicException();
        }
        catch (JsonException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
