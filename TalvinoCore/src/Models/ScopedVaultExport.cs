/*
 * Pairs the vault snapshot for an export with its scope, display title and file-name hint.
 */
namespace Talvino.Core.Models;

/// <summary>
/// Result of resolving an export scope against a vault — the (possibly filtered) vault snapshot plus
/// the human label / file-name hint the UI surfaces.
/// </summary>
public sealed record ScopedVaultExport(VaultData Vault, VaultExportScope Scope, string ScopeTitle, string SuggestedFileBaseName)
{
    /// <summary>
    /// Read from Vault.Entries on each access rather than stored.
    /// </summary>
    public int EntryCount => Vault.Entries.Count;
}
