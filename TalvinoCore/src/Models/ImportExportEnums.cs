/*
 * Enums for CSV import sources, import conflict handling and export scope.
 */
namespace Talvino.Core.Models;

public enum CsvSourceFormat
{
    /// <summary>
    /// Value 0, so an unset CsvSourceFormat is Unknown.
    /// </summary>
    Unknown,
    Generic,
    Bitwarden,
    ChromeEdge,
    Firefox,
    KeePass,
    ApplePasswords,
    LastPass,
    ProtonPass,
    OnePassword,
    Dashlane,
    NordPass
}

public enum ImportConflictResolution
{
    Skip,
    Overwrite,
    KeepNewer,
    KeepBoth
}

public enum VaultExportScopeKind
{
    All,
    Folder,
    Favorites,
    SelectedEntries
}
