/*
 * Reads and writes the encrypted vault file and its draft as JSON envelopes under the user's local
 * application data folder. A save writes a temporary file and moves it over the old one, after
 * copying the old one to a .bak file when a backup is asked for.
 */
using System.Text.Json;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class VaultStorageService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public VaultStorageService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvino");
        DefaultVaultPath = Path.Combine(folder, "vault.dat");
        DefaultDraftPath = Path.Combine(folder, "vault.draft");
    }

    public string DefaultVaultPath { get; }

    /// <summary>Unsaved edits, encrypted with the session key, kept until save or discard.</summary>
    public string DefaultDraftPath { get; }

    public bool VaultExists() => File.Exists(DefaultVaultPath);

    public bool DraftExists() => File.Exists(DefaultDraftPath);

    public async Task<EncryptedVaultEnvelope> LoadEnvelopeAsync(string? path = null)
    {
        await using var stream = File.OpenRead(path ?? DefaultVaultPath);
        return await JsonSerializer.DeserializeAsync<EncryptedVaultEnvelope>(stream, JsonOptions).ConfigureAwait(false)
               ?? throw new InvalidDataException(path ?? DefaultVaultPath);
    }

    public Task SaveEnvelopeAsync(EncryptedVaultEnvelope envelope, bool createBackup)
        => WriteAsync(envelope, DefaultVaultPath, createBackup);

    public Task SaveDraftEnvelopeAsync(EncryptedVaultEnvelope envelope)
        => WriteAsync(envelope, DefaultDraftPath, createBackup: false);

    public void DeleteDraft()
    {
        if (File.Exists(DefaultDraftPath))
        {
            File.Delete(DefaultDraftPath);
        }
    }

    private static async Task WriteAsync(EncryptedVaultEnvelope envelope, string path, bool createBackup)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".tmp";
        await using (var stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, envelope, JsonOptions).ConfigureAwait(false);
        }

        if (createBackup && File.Exists(path))
        {
            File.Copy(path, path + ".bak", overwrite: true);
        }

        File.Move(tempPath, path, overwrite: true);
    }
}
