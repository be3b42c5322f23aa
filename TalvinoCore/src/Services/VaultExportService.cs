/*
 * Export and import of encrypted vault files (.pzwx). An export is an EncryptedVaultEnvelope in
 * JSON, sealed either with the session key and salt or with a separate export password. Scoped
 * exports take a deep copy of the chosen entries and of the groups they stand in. An import is
 * first analysed against the live vault and then applied with the chosen conflict resolution and,
 * without a licence, the shareware entry limit.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class VaultExportService
{
    private static readonly JsonSerializerOptions FileJsonOptions = new() { WriteIndented = true };

    private readonly CryptoService _crypto;

    public VaultExportService(CryptoService? crypto = null)
    {
        _crypto = crypto ?? new CryptoService();
    }

    /// <summary>Lower-case host of a URL without "www.", or empty when there is none.</summary>
    public static string ExtractNormalizedHost(string? url)
        => AutoTypeMatcherService.TryExtractHost(url, out var host) ? host : string.Empty;

    public ScopedVaultExport BuildScopedVault(VaultData vault, VaultExportScope scope)
    {
        ArgumentNullException.ThrowIfNull(vault);
        ArgumentNullException.ThrowIfNull(scope);

        var copy = Clone(vault);
        copy.HasDuressSlot = false;
        var ids = scope.EntryIds.ToHashSet();
        if (scope.Kind != VaultExportScopeKind.All)
        {
            copy.Entries = copy.Entries.Where(e => scope.Kind switch
            {
                VaultExportScopeKind.Folder => e.GroupId == scope.GroupId,
                VaultExportScopeKind.Favorites => e.IsFavorite,
                _ => ids.Contains(e.Id)
            }).ToList();
            var usedGroups = copy.Entries.Where(e => e.GroupId.HasValue).Select(e => e.GroupId!.Value).ToHashSet();
            if (scope.GroupId is { } groupId) usedGroups.Add(groupId);
            copy.Groups = FlattenGroups(copy.Groups).Where(g => usedGroups.Contains(g.Id)).ToList();
            copy.Groups.ForEach(g => g.Children = new());
        }

        var title = scope.Kind switch
        {
            VaultExportScopeKind.All => Strings.Get("Nav_AllEntries"),
            VaultExportScopeKind.Favorites => Strings.Get("Main_Favorites"),
            _ => scope.Title
        };
        var invalid = Path.GetInvalidFileNameChars();
        var baseName = scope.Kind == VaultExportScopeKind.All
            ? "Talvino"
            : "Talvino-" + new string(title.Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '-' : c).ToArray());
        return new ScopedVaultExport(copy, scope, title, baseName);
    }

    public EncryptedVaultEnvelope EncryptForExport(VaultData vault, byte[] key, byte[] salt, KdfParameters? kdfParams)
        => _crypto.EncryptVault(vault, key, salt, kdfParams);

    public EncryptedVaultEnvelope EncryptForExportWithPassword(VaultData vault, string password, KdfParameters? kdfParams)
    {
        var salt = _crypto.GenerateSalt();
        var key = _crypto.DeriveKey(password, salt, kdfParams);
        try
        {
            return _crypto.EncryptVault(vault, key, salt, kdfParams);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public async Task SaveExportAsync(EncryptedVaultEnvelope envelope, string filePath, CancellationToken cancellationToken = default)
    {
        await using var stream = File.Create(filePath);
        await JsonSerializer.SerializeAsync(stream, envelope, FileJsonOptions, cancellationToken).ConfigureAwait(false);
    }

    public async Task<EncryptedVaultEnvelope> LoadExportAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(Strings.Get("Export_FileNotFound"), filePath);
        }

        await using var stream = File.OpenRead(filePath);
        return await JsonSerializer.DeserializeAsync<EncryptedVaultEnvelope>(stream).ConfigureAwait(false)
               ?? throw new InvalidDataException(Strings.Get("Export_FileNotFound"));
    }

    public bool TryDecryptExport(EncryptedVaultEnvelope envelope, byte[] key, out VaultData? vault)
    {
        try
        {
            vault = _crypto.DecryptVault(envelope, key);
            return true;
        }
        catch (CryptographicException)
        {
            vault = null;
            return false;
        }
    }

    public bool TryDecryptExportWithPassword(EncryptedVaultEnvelope envelope, string password, out VaultData? vault)
    {
        vault = null;
        byte[] key;
        try
        {
            key = _crypto.DeriveKey(password, Convert.FromBase64String(envelope.Salt), envelope.KdfParams);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            return TryDecryptExport(envelope, key, out vault);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public ImportAnalysis AnalyzeImport(VaultData existing, VaultData incoming, bool matchByContentWhenIdMissing = false)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(incoming);

        var analysis = new ImportAnalysis { IncomingVault = incoming };
        var byId = existing.Entries.ToDictionary(e => e.Id);
        var titles = existing.Entries.Select(e => e.Title).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in incoming.Entries)
        {
            var match = byId.GetValueOrDefault(entry.Id);
            if (match is null && matchByContentWhenIdMissing)
            {
                match = existing.Entries.FirstOrDefault(e => SameContent(e, entry));
            }

            if (match is not null)
            {
                analysis.Conflicts.Add(new ImportConflict(match, entry));
                continue;
            }

            analysis.NewEntries.Add(entry);
            if (entry.Title.Length > 0 && titles.Contains(entry.Title))
            {
                analysis.TitleConflictEntryCount++;
            }
        }

        return analysis;
    }

    /// <summary>
    /// Merges the analysed import into <paramref name="existing"/>. Incoming groups are added when
    /// their id is new; an entry whose group is unknown ends up in no group. With
    /// <paramref name="entryLimit"/> set, no entry is added once the vault holds that many.
    /// </summary>
    public ImportApplyResult ApplyImport(VaultData existing, ImportAnalysis analysis, ImportConflictResolution resolution, int? entryLimit = null)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(analysis);

        var result = new ImportApplyResult();
        var groupIds = FlattenGroups(existing.Groups).Select(g => g.Id).ToHashSet();
        foreach (var group in FlattenGroups(analysis.IncomingVault.Groups))
        {
            if (groupIds.Add(group.Id))
            {
                existing.Groups.Add(new VaultGroup { Id = group.Id, Name = group.Name, IconName = group.IconName, SortIndex = existing.Groups.Count });
            }
        }

        foreach (var template in analysis.IncomingVault.CustomTemplates)
        {
            if (!existing.CustomTemplates.Any(t => t.Id == template.Id))
            {
                existing.CustomTemplates.Add(template);
            }
        }

        bool TryAdd(VaultEntry entry)
        {
            if (entryLimit is { } limit && existing.Entries.Count >= limit)
            {
                result.LimitSkippedCount++;
                return false;
            }

            var copy = CloneEntry(entry);
            if (copy.GroupId is { } gid && !groupIds.Contains(gid)) copy.GroupId = null;
            existing.Entries.Add(copy);
            return true;
        }

        foreach (var entry in analysis.NewEntries)
        {
            if (TryAdd(entry)) result.AddedCount++;
        }

        foreach (var conflict in analysis.Conflicts)
        {
            var overwrite = resolution == ImportConflictResolution.Overwrite
                || (resolution == ImportConflictResolution.KeepNewer && conflict.Incoming.UpdatedAt > conflict.Existing.UpdatedAt);
            if (overwrite)
            {
                var index = existing.Entries.IndexOf(conflict.Existing);
                var copy = CloneEntry(conflict.Incoming);
                copy.Id = conflict.Existing.Id;
                if (copy.GroupId is { } gid && !groupIds.Contains(gid)) copy.GroupId = conflict.Existing.GroupId;
                existing.Entries[index] = copy;
                result.OverwrittenCount++;
            }
            else if (resolution == ImportConflictResolution.KeepBoth)
            {
                var duplicate = CloneEntry(conflict.Incoming);
                duplicate.Id = Guid.NewGuid();
                if (TryAdd(duplicate)) result.DuplicatedCount++;
            }
            else
            {
                result.SkippedCount++;
            }
        }

        return result;
    }

    private static bool SameContent(VaultEntry a, VaultEntry b)
        => string.Equals(a.Title, b.Title, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.Username, b.Username, StringComparison.OrdinalIgnoreCase)
           && string.Equals(ExtractNormalizedHost(a.Url), ExtractNormalizedHost(b.Url), StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<VaultGroup> FlattenGroups(IEnumerable<VaultGroup> groups)
        => groups.SelectMany(g => new[] { g }.Concat(FlattenGroups(g.Children)));

    private static VaultData Clone(VaultData vault)
        => JsonSerializer.Deserialize<VaultData>(JsonSerializer.SerializeToUtf8Bytes(vault))!;

    private static VaultEntry CloneEntry(VaultEntry entry)
        => JsonSerializer.Deserialize<VaultEntry>(JsonSerializer.SerializeToUtf8Bytes(entry))!;
}
