using System.Text.Json.Serialization;

namespace Talvino.Core.Models
{
    /// <summary>
    /// Represents a vault unlock slot.
    /// </summary>
    public sealed class EncryptedVaultSlot
    {
        /// <summary>
        /// Optional per-slot format version; omitted on disk when not set.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? Version { get; set; }

        /// <summary>Name of the key derivation function.</summary>
        public string Kdf { get; set; } = "Argon2id";

        /// <summary>KDF parameters necessary to derive the same key later.</summary>
        public KdfParameters KdfParams { get; set; } = new();

        /// <summary>Random salt for the slot, encoded as Base64URL.</summary>
        public string Salt { get; set; } = string.Empty;

        /// <summary>Random nonce for the slot, encoded as Base64URL.</summary>
        public string Nonce { get; set; } = string.Empty;

        /// <summary>Authentication tag for the slot ciphertext, encoded as Base64URL.</summary>
        public string Tag { get; set; } = string.Empty;

        /// <summary>
        /// Encrypted slot payload.
        /// </summary>
        public string Ciphertext { get; set; } = string.Empty;
    }

    /// <summary>
    /// Result of a successful vault unlock: the decrypted data, the derived key and the slot that was used.
    /// </summary>
    public sealed record VaultUnlockResult(
        VaultData Data,
        byte[] Key,
        byte[] Salt,
        KdfParameters KdfParams,
        VaultSlotKind SlotKind);

    /// <summary>
    /// Encrypted envelope written to vault.enc.
    /// Cleartext: version, kdf, kdfParams, salt, nonce, tag, ciphertext.
    /// Ciphertext contains a JSON-encoded <see cref="VaultData"/>.
    /// </summary>
    public sealed class EncryptedVaultEnvelope
    {
        /// <summary>
        /// Envelope format version.
        /// </summary>
        public int Version { get; set; } = 1;

        /// <summary>Name of the key derivation function.</summary>
        public string Kdf { get; set; } = "Argon2id";

        /// <summary>KDF parameters necessary to derive the same key later.</summary>
        public KdfParameters KdfParams { get; set; } = new();

        /// <summary>Random salt used for the key derivation, encoded as Base64URL.</summary>
        public string Salt { get; set; } = string.Empty;

        /// <summary>Random nonce used for the master slot ciphertext, encoded as Base64URL.</summary>
        public string Nonce { get; set; } = string.Empty;

        /// <summary>Authentication tag for the master slot ciphertext, encoded as Base64URL.</summary>
        public string Tag { get; set; } = string.Empty;

        /// <summary>Encrypted master slot payload containing the serialized VaultData JSON.</summary>
        public string Ciphertext { get; set; } = string.Empty;

        /// <summary>Optional secondary slot: the duress vault, or a dummy slot of random bytes.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public EncryptedVaultSlot? SecondarySlot { get; set; }
    }
}
