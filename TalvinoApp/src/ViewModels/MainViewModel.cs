/*
 * Holds the unlocked vault in memory for the WinUI views and exposes it as observable state: the
 * entry tree, the category sidebar, the filtered entry list, favorites, the selected entry's
 * detail, TOTP, password history, audit results and shareware status. Unlocking decrypts the
 * stored envelope, records a saved baseline and may overlay an encrypted draft before the tree and
 * lists are rebuilt. Each edit changes _vaultData in place and then calls UpdateHasUnsavedChanges,
 * which compares a hash of the current JSON with that baseline. SaveVaultAsync re-encrypts the
 * whole vault with the session key, salt and KDF parameters, while PersistLayoutOnlyAsync writes
 * only ordering and favorite fields on top of the last saved copy. Lock cancels background work,
 * zeroes the key and clears every collection, so most members depend on IsUnlocked and a non-null
 * _vaultData.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Talvino.Core.ViewModels;

namespace Talvino.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Besides being the minimum length for a new master or duress password, this value is also
    /// compared with the entry count in IsSharewareLimitReached, passed to ApplyImport as the
    /// unlicensed entry limit, shown in the shareware texts, and used as the smallest bullet count
    /// in SelectedEntryPasswordDisplay.
    /// </summary>
    public const int MinMasterPasswordLength = 10;

    /// <summary>
    /// Every service is built here with no arguments, once per view model, and lives across lock
    /// and unlock cycles. Key, salt and KDF parameters are handed to them per call, so a service
    /// holds no session key between calls.
    /// </summary>
    private readonly CryptoService _crypto = new();
    private readonly VaultStorageService _storage = new();
    private readonly PasswordGeneratorService _generator = new();
    private readonly VaultTreeService _tree = new();
    private readonly VaultExportService _exportService = new();
    private readonly CsvImportService _csvImportService = new();
    private readonly QrEntryService _qrService = new();
    /// <summary>
    /// Lets one PersistLayoutOnlyAsync run at a time. SetEntryFavorite and ApplyFavoritesOrder
    /// start those runs without awaiting them, so quick repeated clicks would otherwise interleave
    /// their load, modify and save of the vault file.
    /// </summary>
    private readonly SemaphoreSlim _layoutSaveLock = new(1, 1);
    private readonly TotpService _totp = new();
    private readonly PasswordHistoryService _passwordHistory = new();
    private readonly EntryTemplateService _templates = new();
    private readonly PasswordAuditService _auditService = new();
    private readonly DuressVaultStarterService _duressStarter = new();
    /// <summary>
    /// Maps a group id to whether its tree node is expanded. RebuildTree and Lock capture it from
    /// the live tree, LoadGroupExpandedStates seeds it from the host, unlock prunes ids that no
    /// longer exist, and changes raise GroupExpandedStatesChanged so the host can persist them.
    /// </summary>
    private readonly Dictionary<Guid, bool> _groupExpandedStates = new();

    private VaultData? _vaultData;
    /// <summary>
    /// Session key material set by CreateOrUnlockAsync or UnlockWithKeyAsync. Every save, draft,
    /// export and QR method reads these fields. Lock zeroes the key array, and
    /// ChangeMasterPasswordAsync replaces it only after the new envelope has been written.
    /// </summary>
    private byte[]? _activeKey;
    private byte[]? _activeSalt;
    private KdfParameters? _activeKdfParams;
    /// <summary>
    /// Selects which slot of the envelope UpdateEnvelopeSlot rewrites on save. When it is Duress,
    /// the session is the decoy one, and draft files are neither read, written nor deleted.
    /// </summary>
    private VaultSlotKind _activeSlotKind = VaultSlotKind.Primary;
    /// <summary>
    /// Tracks whether the stored envelope carries a real duress slot. It is computed at unlock and
    /// changed by SetDuressPasswordAsync and RemoveDuressPasswordAsync.
    /// </summary>
    private bool _hasDuressSlot;
    /// <summary>
    /// Created fresh on every successful unlock and cancelled on Lock. Export, PDF and QR workers
    /// take its token, so work still running when the vault locks stops at its next cancellation
    /// check.
    /// </summary>
    private CancellationTokenSource? _sessionCts;
    /// <summary>
    /// Owns the currently running local audit. RunLocalAuditNowAsync cancels the previous one
    /// before starting, so only the newest result is published.
    /// </summary>
    private CancellationTokenSource? _auditCts;
    /// <summary>
    /// Breach counts from the last breach check, keyed by SHA-1 hash string with ordinal
    /// comparison. Each local audit gets a copy, so breach findings survive later edits until Lock
    /// clears the cache.
    /// </summary>
    private readonly Dictionary<string, int> _breachCacheBySha1 = new(StringComparer.Ordinal);
    private DateTimeOffset? _lastBreachCheckAt;
    private PasswordAuditSummary? _auditSummary;
    private int _auditIssueCount;
    private bool _isUnlocked;
    private bool _vaultExists;
    private bool _isBusy;
    private string _statusMessage = string.Empty;
    private string _errorMessage = string.Empty;
    private string _searchQuery = string.Empty;

    private VaultTreeNodeViewModel? _selectedTreeNode;
    private VaultGroup? _selectedGroup;
    /// <summary>
    /// SHA-256 of the vault JSON at the last save or unlock. UpdateHasUnsavedChanges compares
    /// against it, and it is zeroed before being replaced and on Lock.
    /// </summary>
    private byte[]? _savedVaultHash;
    /// <summary>
    /// Encrypted copy of the same saved state, kept so DiscardUnsavedChanges and
    /// PersistLayoutOnlyAsync can recover the saved vault without reading the file and without
    /// holding a second plaintext copy.
    /// </summary>
    private EncryptedVaultEnvelope? _savedVaultBaselineEnvelope;
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Password of each entry as of the last baseline. SaveVaultAsync compares against it to decide
    /// which entries get a password history record.
    /// </summary>
    private readonly Dictionary<Guid, string> _savedPasswordsByEntryId = new();

    private VaultEntry? _selectedEntry;
    private bool _showAllStandardFields;
    private bool _isPasswordHistoryExpanded;
    private bool _hasValidTotp;
    private bool _hasInvalidTotpInput;
    private string _rawTotpCode = string.Empty;
    private string _formattedTotpCode = string.Empty;
    private int _totpRemainingSeconds;
    private int _totpPeriodSeconds = TotpService.DefaultPeriodSeconds;
    private double _totpProgress;
    private bool _isFavoritesExpanded;

    private VaultNavFilter _activeNavFilter = VaultNavFilter.All;
    private Guid? _activeCategoryId;
    private bool _sortByUpdated;
    private bool _isEditingEntry;
    private bool _isPasswordRevealedInView;
    private bool _isSidebarCollapsed;
    /// <summary>
    /// JSON of the entry taken at BeginEditEntry. It is null for new entries, whose cancel removes
    /// the entry instead of restoring it.
    /// </summary>
    private string? _entrySnapshotBeforeEdit;
    private bool _isNewEntryBeingEdited;

    public MainViewModel()
    {
        // Only checks whether the vault file exists. A true value switches CreateOrUnlockAsync
        // into unlock mode, which skips the length and confirmation checks that apply to a new
        // vault.
        VaultExists = _storage.VaultExists();
    }

    public bool IsDuressSession => _activeSlotKind == VaultSlotKind.Duress;

    private LicenseStatus _licenseStatus = new(LicenseMode.Shareware, null, null);

    public LicenseStatus LicenseStatus => _licenseStatus;

    public bool IsLicensed => _licenseStatus.IsLicensed;

    public bool ShowSharewareBanner => !_licenseStatus.IsLicensed;

    /// <summary>
    /// Example: unlicensed with 10 entries gives true and with 9 gives false, and a licensed status
    /// always gives false. CanAddEntry asks SharewarePolicy separately, so the banner and the add
    /// gate are computed by different code.
    /// </summary>
    public bool IsSharewareLimitReached =>
        !_licenseStatus.IsLicensed && AllEntriesCount >= MinMasterPasswordLength;

    public bool CanAddEntry =>
        SharewarePolicy.CanAddEntries(_licenseStatus, AllEntriesCount);

    public string SharewareBannerTitle =>
        IsSharewareLimitReached
            ? Strings.Format("Shareware_LimitReachedTitleFormat", MinMasterPasswordLength)
            : Strings.Get("Shareware_ActiveTitle");

    public string SharewareBannerMessage =>
        IsSharewareLimitReached
            ? Strings.Format("Shareware_LimitReachedMessageFormat", MinMasterPasswordLength)
            : Strings.Format("Shareware_ActiveMessageFormat", AllEntriesCount, MinMasterPasswordLength);

    /// <summary>
    /// A licensed status with a blank email still falls through to the shareware wording, because
    /// both conditions must hold for the licensed text.
    /// </summary>
    public string LicenseStatusSummary =>
        _licenseStatus.IsLicensed && !string.IsNullOrWhiteSpace(_licenseStatus.LicensedEmail)
            ? Strings.Format("Settings_LicenseActiveFormat", _licenseStatus.LicensedEmail!)
            : Strings.Format("Settings_LicenseSharewareFormat", AllEntriesCount, MinMasterPasswordLength);

    /// <summary>
    /// All shareware-related properties are computed with no backing fields, so replacing the
    /// status must raise every one of them by hand.
    /// </summary>
    public void SetLicenseStatus(LicenseStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        _licenseStatus = status;
        NotifySharewareStateChanged();
    }

    /// <summary>
    /// Also called from RefreshNavigationCollections and RefreshLocalizedState, because the entry
    /// count and the current language both feed these texts.
    /// </summary>
    private void NotifySharewareStateChanged()
    {
        OnPropertyChanged(nameof(LicenseStatus));
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(ShowSharewareBanner));
        OnPropertyChanged(nameof(IsSharewareLimitReached));
        OnPropertyChanged(nameof(CanAddEntry));
        OnPropertyChanged(nameof(SharewareBannerTitle));
        OnPropertyChanged(nameof(SharewareBannerMessage));
        OnPropertyChanged(nameof(LicenseStatusSummary));
    }

    /// <summary>
    /// Reports false inside a duress session even when _hasDuressSlot is set, so the settings shown
    /// there do not indicate a second slot.
    /// </summary>
    public bool HasDuressPasswordConfigured => !IsDuressSession && _hasDuressSlot;

    public event EventHandler? GroupExpandedStatesChanged;

    /// <summary>
    /// Replaces the whole map, so ids missing from the argument lose their saved state; a null
    /// argument leaves the map empty and every group then builds expanded.
    /// </summary>
    public void LoadGroupExpandedStates(IReadOnlyDictionary<Guid, bool>? states)
    {
        _groupExpandedStates.Clear();
        if (states is null)
        {
            return;
        }

        foreach (var (groupId, expanded) in states)
        {
            _groupExpandedStates[groupId] = expanded;
        }
    }

    /// <summary>
    /// Captures the live tree first so the newest toggles are included, then returns a copy that
    /// the caller can change without affecting the internal map.
    /// </summary>
    public Dictionary<Guid, bool> GetGroupExpandedStates()
    {
        CaptureExpandedStates(TreeNodes, _groupExpandedStates);
        return new Dictionary<Guid, bool>(_groupExpandedStates);
    }

    /// <summary>Results from the last local audit run (shown on demand).</summary>
    public PasswordAuditSummary? AuditSummary
    {
        get => _auditSummary;
        private set
        {
            // A null summary, as set by Lock, resets the issue count to 0, which also hides the
            // badge through the AuditIssueCount setter.
            if (SetProperty(ref _auditSummary, value))
            {
                AuditIssueCount = value?.TotalIssueEntries ?? 0;
                OnPropertyChanged(nameof(AuditButtonTooltip));
            }
        }
    }

    public int AuditIssueCount
    {
        get => _auditIssueCount;
        private set
        {
            // The badge, its text and the tooltip are all derived from this count, so each must be
            // raised when it changes.
            if (SetProperty(ref _auditIssueCount, value))
            {
                OnPropertyChanged(nameof(HasAuditIssues));
                OnPropertyChanged(nameof(ShowAuditBadge));
                OnPropertyChanged(nameof(AuditBadgeText));
                OnPropertyChanged(nameof(AuditButtonTooltip));
            }
        }
    }

    public bool HasAuditIssues => AuditIssueCount > 0;

    /// <summary>
    /// The badge is hidden while the sidebar is collapsed, which is why IsSidebarCollapsed also
    /// raises this property.
    /// </summary>
    public bool ShowAuditBadge => HasAuditIssues && IsSidebarExpanded;

    public string AuditBadgeText
    {
        get
        {
            // Example: 0 or a negative count gives an empty string, 42 gives "42", and 150 gives
            // "99+".
            var n = AuditIssueCount;
            return n switch
            {
                <= 0 => string.Empty,
                > 99 => "99+",
                _ => n.ToString()
            };
        }
    }

    /// <summary>
    /// Three states: no audit has run yet, an audit found nothing, or an audit found issues, with
    /// the count placed in the format.
    /// </summary>
    public string AuditButtonTooltip =>
        AuditSummary is null
            ? Strings.Get("Audit_Title")
            : AuditIssueCount == 0
                ? Strings.Get("Audit_NoIssues")
                : Strings.Format("Audit_IssuesDetectedFormat", AuditIssueCount);

    public bool IsUnlocked
    {
        get => _isUnlocked;
        set
        {
            // ShowFavoritesSection depends on the lock state, so it is raised together with it.
            if (SetProperty(ref _isUnlocked, value))
            {
                OnPropertyChanged(nameof(ShowFavoritesSection));
            }
        }
    }

    public bool VaultExists
    {
        get => _vaultExists;
        set => SetProperty(ref _vaultExists, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            // A non-empty query makes RebuildTree build a flat list of matches with no group
            // nodes. The selected entry and group ids are passed so selection survives the
            // rebuild, and EnsureSelectedEntryInVisibleList picks the first match if the old
            // selection no longer matches.
            if (SetProperty(ref _searchQuery, value))
            {
                RebuildTree(SelectedEntry?.Id, SelectedGroup?.Id);
                RefreshNavigationCollections();
                EnsureSelectedEntryInVisibleList();
            }
        }
    }

    public VaultTreeNodeViewModel? SelectedTreeNode
    {
        get => _selectedTreeNode;
        set
        {
            if (SetProperty(ref _selectedTreeNode, value))
            {
                // An entry node selects that entry and looks up its group by id through the tree
                // service, leaving SelectedGroup null if the group is gone. A group node or null
                // clears the entry and selects the group, or nothing.
                if (value?.Entry is not null)
                {
                    SelectedEntry = value.Entry;
                    SelectedGroup = value.Entry.GroupId is { } gid
                        ? (_vaultData is null ? null : _tree.FindGroupById(_vaultData.Groups, gid))
                        : null;
                }
                else
                {
                    SelectedEntry = null;
                    SelectedGroup = value?.Group;
                }

                // Raised after both branches because only a group node allows group actions.
                OnPropertyChanged(nameof(CanModifySelectedGroup));
            }
        }
    }

    public VaultGroup? SelectedGroup
    {
        get => _selectedGroup;
        private set => SetProperty(ref _selectedGroup, value);
    }

    public bool CanModifySelectedGroup => SelectedTreeNode?.IsGroup == true;

    public VaultEntry? SelectedEntry
    {
        get => _selectedEntry;
        private set
        {
            // Runs only when the entry actually changes. It resets the show-all toggle through its
            // field so field visibility is announced once at the end, rebuilds TOTP, history and
            // custom fields for the new entry, and hides the password again.
            if (SetProperty(ref _selectedEntry, value))
            {
                _showAllStandardFields = false;
                OnPropertyChanged(nameof(SelectedEntryIconName));
                OnPropertyChanged(nameof(SelectedEntryIconColor));
                OnPropertyChanged(nameof(SelectedEntryIsFavorite));
                OnPropertyChanged(nameof(SelectedEntryFavoriteGlyph));
                OnPropertyChanged(nameof(SelectedEntryFavoriteTooltip));
                OnPropertyChanged(nameof(ShowAllStandardFields));
                RefreshTotp();
                IsPasswordHistoryExpanded = false;
                RefreshPasswordHistory();
                RefreshCustomFields();
                NotifyStandardFieldVisibilityChanged();
                IsPasswordRevealedInView = false;
                NotifySelectedEntryViewPropertiesChanged();
            }
        }
    }

    public ObservableCollection<CustomFieldItemViewModel> CustomFieldItems { get; } = new();

    public bool HasCustomFields => CustomFieldItems.Count > 0;

    /// <summary>
    /// When false (default), the entry detail shows only fields used by the current template plus any
    /// optional fields that already contain data. When true, every standard field is visible and
    /// editable, which is useful when switching to a richer template.
    /// </summary>
    public bool ShowAllStandardFields
    {
        get => _showAllStandardFields;
        set
        {
            if (SetProperty(ref _showAllStandardFields, value))
            {
                NotifyStandardFieldVisibilityChanged();
            }
        }
    }

    /// <summary>
    /// Resolves from the entry's EntryType; with no selected entry or no vault, the template
    /// service decides the fallback.
    /// </summary>
    public EntryTemplate CurrentTemplate => _templates.ResolveTemplate(_vaultData, SelectedEntry?.EntryType);

    public string CurrentTemplateName => CurrentTemplate.Name;

    /// <summary>
    /// A field stays visible when it holds data even if the template hides it. Example: a note
    /// template with ShowUsername false still shows the username for an entry whose username is
    /// "bob".
    /// </summary>
    public bool ShowUsernameField =>
        SelectedEntry is not null
        && (ShowAllStandardFields
            || CurrentTemplate.ShowUsername
            || !string.IsNullOrEmpty(SelectedEntry.Username));

    public bool ShowPasswordField =>
        SelectedEntry is not null
        && (ShowAllStandardFields
            || CurrentTemplate.ShowPassword
            || !string.IsNullOrEmpty(SelectedEntry.Password));

    public bool ShowUrlField =>
        SelectedEntry is not null
        && (ShowAllStandardFields
            || CurrentTemplate.ShowUrl
            || !string.IsNullOrEmpty(SelectedEntry.Url));

    public bool ShowTotpField =>
        SelectedEntry is not null
        && (ShowAllStandardFields
            || CurrentTemplate.ShowTotp
            || !string.IsNullOrEmpty(SelectedEntry.TotpSecret));

    /// <summary>
    /// Call after anything that changes the template, the entry's field values or the show-all
    /// toggle.
    /// </summary>
    public void NotifyStandardFieldVisibilityChanged()
    {
        OnPropertyChanged(nameof(CurrentTemplateName));
        OnPropertyChanged(nameof(ShowUsernameField));
        OnPropertyChanged(nameof(ShowPasswordField));
        OnPropertyChanged(nameof(ShowUrlField));
        OnPropertyChanged(nameof(ShowTotpField));
    }

    public ObservableCollection<PasswordHistoryItemViewModel> PasswordHistoryItems { get; } = new();

    public bool HasPasswordHistory => PasswordHistoryItems.Count > 0;

    public string PasswordHistoryHeader
        => Strings.Format("Entry_PasswordHistoryHeaderFormat", PasswordHistoryItems.Count);

    public bool IsPasswordHistoryExpanded
    {
        get => _isPasswordHistoryExpanded;
        set
        {
            if (SetProperty(ref _isPasswordHistoryExpanded, value))
            {
                OnPropertyChanged(nameof(ShowPasswordHistoryPanel));
            }
        }
    }

    /// <summary>
    /// The panel is shown only if there is history and the user expanded it; RefreshPasswordHistory
    /// collapses it when history becomes empty.
    /// </summary>
    public bool ShowPasswordHistoryPanel => HasPasswordHistory && IsPasswordHistoryExpanded;

    public bool HasValidTotp
    {
        get => _hasValidTotp;
        private set => SetProperty(ref _hasValidTotp, value);
    }

    public bool HasInvalidTotpInput
    {
        get => _hasInvalidTotpInput;
        private set => SetProperty(ref _hasInvalidTotpInput, value);
    }

    public string RawTotpCode
    {
        get => _rawTotpCode;
        private set => SetProperty(ref _rawTotpCode, value);
    }

    public string FormattedTotpCode
    {
        get => _formattedTotpCode;
        private set => SetProperty(ref _formattedTotpCode, value);
    }

    public int TotpRemainingSeconds
    {
        get => _totpRemainingSeconds;
        private set
        {
            if (SetProperty(ref _totpRemainingSeconds, value))
            {
                OnPropertyChanged(nameof(TotpRemainingText));
            }
        }
    }

    public int TotpPeriodSeconds
    {
        get => _totpPeriodSeconds;
        private set => SetProperty(ref _totpPeriodSeconds, value);
    }

    public double TotpProgress
    {
        get => _totpProgress;
        private set => SetProperty(ref _totpProgress, value);
    }

    public string TotpRemainingText => $"{TotpRemainingSeconds}s";

    public void RefreshTotp()
    {
        // Produces one of three states: a blank secret resets everything and reports no input
        // error; a secret the TOTP service accepts fills the code and timing; a secret it rejects
        // clears the code and sets HasInvalidTotpInput. The remaining seconds and progress reflect
        // UtcNow at this call only, so a countdown needs repeated calls.
        var secret = SelectedEntry?.TotpSecret;
        if (string.IsNullOrWhiteSpace(secret))
        {
            HasValidTotp = false;
            HasInvalidTotpInput = false;
            RawTotpCode = string.Empty;
            FormattedTotpCode = string.Empty;
            TotpRemainingSeconds = 0;
            TotpProgress = 0;
            TotpPeriodSeconds = TotpService.DefaultPeriodSeconds;
            return;
        }

        if (_totp.TryGenerateCode(secret, DateTimeOffset.UtcNow, out var snapshot))
        {
            HasValidTotp = true;
            HasInvalidTotpInput = false;
            RawTotpCode = snapshot.Code;
            FormattedTotpCode = FormatTotpCode(snapshot.Code);
            TotpPeriodSeconds = snapshot.PeriodSeconds;
            TotpRemainingSeconds = snapshot.RemainingSeconds;
            TotpProgress = snapshot.RemainingFraction;
            return;
        }

        HasValidTotp = false;
        HasInvalidTotpInput = true;
        RawTotpCode = string.Empty;
        FormattedTotpCode = string.Empty;
        TotpRemainingSeconds = 0;
        TotpProgress = 0;
        TotpPeriodSeconds = TotpService.DefaultPeriodSeconds;
    }

    private static string FormatTotpCode(string code)
    {
        // Example: "123456" becomes "123 456" and "12345678" becomes "1234 5678"; any other
        // length, such as 7 digits, is returned unchanged. RawTotpCode keeps the unspaced form.
        return code.Length switch
        {
            6 => $"{code[..3]} {code[3..]}",
            8 => $"{code[..4]} {code[4..]}",
            _ => code
        };
    }

    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
    }

    /// <summary>
    /// Editors change the selected entry's fields directly, so this patches its favorite node and
    /// its list row in place, with a blank title shown as the unnamed label, rather than rebuilding
    /// the collections, and then recomputes the unsaved flag.
    /// </summary>
    public void NotifyVaultModified()
    {
        if (SelectedEntry is { } entry)
        {
            var displayTitle = string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_Unnamed") : entry.Title;

            var favoriteNode = FavoriteEntries.FirstOrDefault(f => f.Entry?.Id == entry.Id);
            if (favoriteNode is not null)
            {
                favoriteNode.Label = displayTitle;
                favoriteNode.Subtitle = entry.Username;
                favoriteNode.IconName = entry.IconName;
                favoriteNode.IconColor = entry.IconColor;
            }

            var listItem = VisibleEntries.FirstOrDefault(v => v.Id == entry.Id);
            if (listItem is not null)
            {
                listItem.Title = displayTitle;
                listItem.Username = entry.Username;
                listItem.IconName = entry.IconName;
                listItem.IconColor = entry.IconColor;
                listItem.HasTotp = !string.IsNullOrWhiteSpace(entry.TotpSecret);
            }
        }

        NotifySelectedEntryViewPropertiesChanged();
        UpdateHasUnsavedChanges();
    }

    private void CaptureSavedBaseline(VaultData vault)
    {
        // Recorded in three forms: a hash for cheap change detection, an encrypted copy for
        // restoring, and a password map for history. The previous hash and the serialized buffer,
        // which contains plaintext passwords, are zeroed.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(vault, BaselineJsonOptions);
        try
        {
            if (_savedVaultHash is not null)
            {
                CryptographicOperations.ZeroMemory(_savedVaultHash);
            }

            _savedVaultHash = SHA256.HashData(serialized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(serialized);
        }

        // Encrypted without a secondary slot argument; this copy stays in memory and is only
        // decrypted again by this class. It is null when no key is active.
        _savedVaultBaselineEnvelope = _activeKey is not null && _activeSalt is not null
            ? _crypto.EncryptVault(vault, _activeKey, _activeSalt, _activeKdfParams)
            : null;

        // Rebuilt from scratch, so entries deleted since the last save drop out and new entries
        // get their current password as the base for history.
        _savedPasswordsByEntryId.Clear();
        foreach (var entry in vault.Entries)
        {
            _savedPasswordsByEntryId[entry.Id] = entry.Password;
        }

        UpdateHasUnsavedChanges();
    }

    private void UpdateHasUnsavedChanges()
    {
        // Serializes the whole vault on each call, so its cost grows with vault size. It reports
        // false while locked or before any baseline exists. FixedTimeEquals compares the two
        // 32-byte hashes, and SetProperty is called with the name because the property has no
        // setter.
        var hasChanges = false;
        if (_vaultData is not null && _savedVaultHash is not null)
        {
            var serialized = JsonSerializer.SerializeToUtf8Bytes(_vaultData, BaselineJsonOptions);
            try
            {
                hasChanges = !CryptographicOperations.FixedTimeEquals(SHA256.HashData(serialized), _savedVaultHash);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(serialized);
            }
        }

        SetProperty(ref _hasUnsavedChanges, hasChanges, nameof(HasUnsavedChanges));
    }

    public string? SelectedEntryIconName => SelectedEntry?.IconName;

    public string? SelectedEntryIconColor => SelectedEntry?.IconColor;

    public bool SelectedEntryIsFavorite => SelectedEntry?.IsFavorite ?? false;

    public string SelectedEntryFavoriteGlyph => SelectedEntryIsFavorite ? "\uE735" : "\uE734";

    public string SelectedEntryFavoriteTooltip => SelectedEntryIsFavorite
        ? Strings.Get("Main_RemoveFromFavorites")
        : Strings.Get("Main_AddToFavorites");

    public bool IsFavoritesExpanded
    {
        get => _isFavoritesExpanded;
        set
        {
            if (SetProperty(ref _isFavoritesExpanded, value))
            {
                OnPropertyChanged(nameof(FavoritesChevronGlyph));
            }
        }
    }

    public string FavoritesChevronGlyph => IsFavoritesExpanded ? "\uE70D" : "\uE76C";

    public bool HasFavorites => FavoriteEntries.Count > 0;

    public bool IsFavoritesEmpty => FavoriteEntries.Count == 0;

    /// <summary>
    /// Favorites are hidden during search because the list then shows search results instead of a
    /// filter.
    /// </summary>
    public bool ShowFavoritesSection => IsUnlocked && string.IsNullOrWhiteSpace(SearchQuery);

    public string FavoritesCountText => FavoriteEntries.Count > 0 ? $"({FavoriteEntries.Count})" : string.Empty;

    public string VaultPath => _storage.DefaultVaultPath;

    public ObservableCollection<VaultTreeNodeViewModel> FavoriteEntries { get; } = new();

    public ObservableCollection<VaultTreeNodeViewModel> TreeNodes { get; } = new();

    public ObservableCollection<GroupOption> GroupOptions { get; } = new();

    public ObservableCollection<CategoryItemViewModel> CategoryItems { get; } = new();

    public ObservableCollection<EntryListItemViewModel> VisibleEntries { get; } = new();

    public bool IsSidebarCollapsed
    {
        get => _isSidebarCollapsed;
        set
        {
            if (SetProperty(ref _isSidebarCollapsed, value))
            {
                OnPropertyChanged(nameof(IsSidebarExpanded));
                OnPropertyChanged(nameof(ShowAuditBadge));
                OnPropertyChanged(nameof(SidebarContentHorizontalAlignment));
                // Each category row has its own expanded flag, which is pushed down here because
                // the rows are separate view models.
                foreach (var category in CategoryItems)
                {
                    category.IsSidebarExpanded = !value;
                }
            }
        }
    }

    public bool IsSidebarExpanded => !_isSidebarCollapsed;

    public HorizontalAlignment SidebarContentHorizontalAlignment =>
        IsSidebarExpanded ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;

    public VaultNavFilter ActiveNavFilter => _activeNavFilter;

    public Guid? ActiveCategoryId => _activeCategoryId;

    /// <summary>
    /// Searching overrides any filter, so neither the All nor the Favorites button shows as active
    /// while a query is set.
    /// </summary>
    public bool IsAllFilterActive =>
        string.IsNullOrWhiteSpace(SearchQuery) && _activeNavFilter == VaultNavFilter.All;

    public bool IsFavoritesFilterActive =>
        string.IsNullOrWhiteSpace(SearchQuery) && _activeNavFilter == VaultNavFilter.Favorites;

    public int AllEntriesCount => _vaultData?.Entries.Count ?? 0;

    public int FavoritesCount => _vaultData?.Entries.Count(e => e.IsFavorite) ?? 0;

    public string AllEntriesCountText => AllEntriesCount.ToString();

    public string FavoritesCountBadgeText => FavoritesCount.ToString();

    public string ActiveListTitle
    {
        get
        {
            // Priority: search results, then favorites, then the active category's name, else All
            // Entries. A category whose group is missing from the top-level Groups list also falls
            // back to the All Entries title.
            if (!string.IsNullOrWhiteSpace(SearchQuery))
            {
                return Strings.Get("Nav_SearchResults");
            }

            if (_activeNavFilter == VaultNavFilter.Favorites)
            {
                return Strings.Get("Main_Favorites");
            }

            if (_activeNavFilter == VaultNavFilter.Category && _activeCategoryId is { } catId && _vaultData is not null)
            {
                var group = _vaultData.Groups.FirstOrDefault(g => g.Id == catId);
                if (group is not null)
                {
                    return group.Name;
                }
            }

            return Strings.Get("Nav_AllEntries");
        }
    }

    public int ActiveListCount => VisibleEntries.Count;

    public string ActiveListCountText => $"{VisibleEntries.Count}";

    public bool HasVisibleEntries => VisibleEntries.Count > 0;

    public bool IsVisibleEntriesEmpty => VisibleEntries.Count == 0;

    public bool SortByUpdated
    {
        get => _sortByUpdated;
        set
        {
            if (SetProperty(ref _sortByUpdated, value))
            {
                OnPropertyChanged(nameof(SortButtonTooltip));
                RefreshVisibleEntries();
            }
        }
    }

    public string SortButtonTooltip => _sortByUpdated
        ? Strings.Get("Nav_SortUpdatedTooltip")
        : Strings.Get("Nav_SortTitleTooltip");

    public bool IsEditingEntry
    {
        get => _isEditingEntry;
        private set
        {
            if (SetProperty(ref _isEditingEntry, value))
            {
                OnPropertyChanged(nameof(IsViewingEntry));
                OnPropertyChanged(nameof(HasNoSelectedEntry));
            }
        }
    }

    public bool IsViewingEntry => SelectedEntry is not null && !_isEditingEntry;

    public bool HasNoSelectedEntry => SelectedEntry is null;

    public bool WasDraftRestored { get; private set; }

    /// <summary>
    /// Uses the vault-wide unsaved flag, so it is true during an edit even when the pending change
    /// belongs to another entry.
    /// </summary>
    public bool HasUnsavedEntryChanges => _isEditingEntry && HasUnsavedChanges;

    public bool IsPasswordRevealedInView
    {
        get => _isPasswordRevealedInView;
        set
        {
            if (SetProperty(ref _isPasswordRevealedInView, value))
            {
                OnPropertyChanged(nameof(SelectedEntryPasswordDisplay));
                OnPropertyChanged(nameof(ViewPasswordRevealGlyph));
                OnPropertyChanged(nameof(ViewPasswordRevealTooltip));
            }
        }
    }

    public string SelectedEntryTitleDisplay =>
        SelectedEntry is null ? string.Empty :
        string.IsNullOrWhiteSpace(SelectedEntry.Title) ? Strings.Get("Common_Unnamed") : SelectedEntry.Title;

    public string SelectedEntryCategoryName =>
        SelectedEntry?.GroupId is { } gid
            ? (_vaultData?.Groups.FirstOrDefault(g => g.Id == gid)?.Name ?? string.Empty)
            : string.Empty;

    public string SelectedEntryCategoryIcon
    {
        get
        {
            if (SelectedEntry?.GroupId is not { } gid || _vaultData is null)
            {
                return "folder";
            }

            var iconName = _vaultData.Groups.FirstOrDefault(g => g.Id == gid)?.IconName;
            return string.IsNullOrWhiteSpace(iconName) ? "folder" : iconName;
        }
    }

    public bool HasSelectedEntryCategory => !string.IsNullOrWhiteSpace(SelectedEntryCategoryName);

    public string SelectedEntryUsername => SelectedEntry?.Username ?? string.Empty;

    public bool HasSelectedEntryUsername => !string.IsNullOrWhiteSpace(SelectedEntry?.Username);

    public bool HasSelectedEntryPassword => !string.IsNullOrEmpty(SelectedEntry?.Password);

    public string SelectedEntryPasswordDisplay
    {
        get
        {
            // Example: a masked 4-character password shows 10 bullets, a 14-character one shows
            // 14, and a 30-character one shows 18. An empty password shows nothing in either mode.
            var pwd = SelectedEntry?.Password ?? string.Empty;
            if (string.IsNullOrEmpty(pwd))
            {
                return string.Empty;
            }

            if (!IsPasswordRevealedInView)
            {
                return new string('•', Math.Clamp(pwd.Length, MinMasterPasswordLength, 18));
            }

            return pwd;
        }
    }

    public string ViewPasswordRevealGlyph => IsPasswordRevealedInView ? "\uED1A" : "\uE7B3";

    public string ViewPasswordRevealTooltip => IsPasswordRevealedInView
        ? Strings.Get("Entry_HidePasswordTooltip")
        : Strings.Get("Entry_ShowPasswordTooltip");

    public string SelectedEntryUrl => SelectedEntry?.Url ?? string.Empty;

    public bool HasSelectedEntryUrl => !string.IsNullOrWhiteSpace(SelectedEntry?.Url);

    public string SelectedEntryNotes => SelectedEntry?.Notes ?? string.Empty;

    public bool HasSelectedEntryNotes => !string.IsNullOrWhiteSpace(SelectedEntry?.Notes);

    public bool HasSelectedEntryMainFields =>
        HasSelectedEntryUsername || HasSelectedEntryPassword || HasValidTotp || HasSelectedEntryUrl
        || HasCustomFields;

    /// <summary>
    /// Converts the UTC timestamp to local time and formats it day-first with a 24-hour clock, for
    /// example 05.03.2024 14:07.
    /// </summary>
    public string SelectedEntryUpdatedAtText =>
        SelectedEntry is null
            ? string.Empty
            : Strings.Format("Entry_UpdatedAtFormat", SelectedEntry.UpdatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));

    public bool SelectedEntryRequireReprompt => SelectedEntry?.RequireMasterPasswordReprompt ?? false;

    public void NotifySelectedEntryViewPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsViewingEntry));
        OnPropertyChanged(nameof(HasNoSelectedEntry));
        OnPropertyChanged(nameof(SelectedEntryTitleDisplay));
        OnPropertyChanged(nameof(SelectedEntryCategoryName));
        OnPropertyChanged(nameof(SelectedEntryCategoryIcon));
        OnPropertyChanged(nameof(HasSelectedEntryCategory));
        OnPropertyChanged(nameof(SelectedEntryUsername));
        OnPropertyChanged(nameof(HasSelectedEntryUsername));
        OnPropertyChanged(nameof(HasSelectedEntryPassword));
        OnPropertyChanged(nameof(SelectedEntryPasswordDisplay));
        OnPropertyChanged(nameof(SelectedEntryUrl));
        OnPropertyChanged(nameof(HasSelectedEntryUrl));
        OnPropertyChanged(nameof(SelectedEntryNotes));
        OnPropertyChanged(nameof(HasSelectedEntryNotes));
        OnPropertyChanged(nameof(HasSelectedEntryMainFields));
        OnPropertyChanged(nameof(SelectedEntryUpdatedAtText));
        OnPropertyChanged(nameof(SelectedEntryRequireReprompt));
    }

    /// <summary>
    /// Switching filter first cancels any edit, which restores or removes the entry being edited. A
    /// category id is kept only for the Category filter, and SelectedGroup is set from the
    /// top-level groups.
    /// </summary>
    public void SelectNavFilter(VaultNavFilter filter, Guid? categoryId = null)
    {
        if (_isEditingEntry)
        {
            CancelEditEntry();
        }

        _activeNavFilter = filter;
        _activeCategoryId = filter == VaultNavFilter.Category ? categoryId : null;

        if (_activeCategoryId is { } gid && _vaultData is not null)
        {
            SelectedGroup = _vaultData.Groups.FirstOrDefault(g => g.Id == gid);
        }
        else
        {
            SelectedGroup = null;
        }

        if (!string.IsNullOrEmpty(SearchQuery))
        {
            // Clears the query through its field, so the SearchQuery setter's tree rebuild and
            // reselection do not run; only the change notification is raised, and the list is
            // refreshed below.
            _searchQuery = string.Empty;
            OnPropertyChanged(nameof(SearchQuery));
        }

        RefreshNavigationCollections();
        EnsureSelectedEntryInVisibleList();
    }

    public void ToggleSortOrder()
    {
        SortByUpdated = !SortByUpdated;
    }

    public void SelectEntryFromList(Guid entryId)
    {
        // Selecting the entry that is already selected returns before the edit is cancelled, so
        // clicking it again keeps an edit open.
        if (_vaultData is null || SelectedEntry?.Id == entryId)
        {
            return;
        }

        if (_isEditingEntry)
        {
            CancelEditEntry();
        }

        var entry = _vaultData.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry is null)
        {
            return;
        }

        IsPasswordRevealedInView = false;
        SelectedEntry = entry;
        SelectedGroup = entry.GroupId is { } gid
            ? _vaultData.Groups.FirstOrDefault(g => g.Id == gid)
            : null;

        var treeNode = FindEntryNode(TreeNodes, entryId);
        if (treeNode is not null)
        {
            // Writes the field so the SelectedTreeNode setter does not assign the entry and group
            // a second time; only the notification is raised.
            _selectedTreeNode = treeNode;
            OnPropertyChanged(nameof(SelectedTreeNode));
        }

        NotifySelectedEntryViewPropertiesChanged();
    }

    public void BeginEditEntry(bool isNew = false)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        _isNewEntryBeingEdited = isNew;
        // The JSON snapshot lets CancelEditEntry rebuild the entry exactly as it was; new entries
        // need none because cancelling removes them.
        _entrySnapshotBeforeEdit = isNew
            ? null
            : JsonSerializer.Serialize(SelectedEntry, BaselineJsonOptions);
        IsPasswordRevealedInView = false;
        IsEditingEntry = true;
    }

    public void CancelEditEntry()
    {
        if (!_isEditingEntry)
        {
            return;
        }

        // A new entry that is cancelled is removed from the vault, the tree is rebuilt without it,
        // and another visible entry is selected.
        if (_isNewEntryBeingEdited && SelectedEntry is { } draft && _vaultData is not null)
        {
            _vaultData.Entries.Remove(draft);
            _isNewEntryBeingEdited = false;
            _entrySnapshotBeforeEdit = null;
            IsEditingEntry = false;
            WasDraftRestored = false;
            SelectedEntry = null;
            RebuildTree();
            RefreshNavigationCollections();
            EnsureSelectedEntryInVisibleList();
            UpdateHasUnsavedChanges();
            // The draft file is deleted only when nothing else remains unsaved and the session is
            // not the duress one, which never touches draft files.
            if (!HasUnsavedChanges && !IsDuressSession)
            {
                _storage.DeleteDraft();
            }

            return;
        }

        if (_entrySnapshotBeforeEdit is not null
            && SelectedEntry is { } current
            && _vaultData is not null)
        {
            // The restored object replaces the edited one at the same index, so the tree,
            // favorites and list rows rebuilt below point at it. If the entry is no longer in the
            // vault, the edited object stays as it is.
            var restored = JsonSerializer.Deserialize<VaultEntry>(_entrySnapshotBeforeEdit, BaselineJsonOptions);
            if (restored is not null)
            {
                var index = _vaultData.Entries.FindIndex(e => e.Id == current.Id);
                if (index >= 0)
                {
                    _vaultData.Entries[index] = restored;
                    SelectedEntry = restored;
                    RebuildTree();
                }
            }
        }

        _isNewEntryBeingEdited = false;
        _entrySnapshotBeforeEdit = null;
        IsEditingEntry = false;
        WasDraftRestored = false;
        RefreshNavigationCollections();
        NotifySelectedEntryViewPropertiesChanged();
        UpdateHasUnsavedChanges();

        if (!HasUnsavedChanges && !IsDuressSession)
        {
            _storage.DeleteDraft();
        }
    }

    public async Task CommitEditEntryAsync()
    {
        if (!_isEditingEntry || SelectedEntry is null)
        {
            return;
        }

        // Edit state is cleared before saving; SaveDraftAsync returns early once IsEditingEntry is
        // false, so no draft autosave runs during the save. If the save fails, the baseline is
        // unchanged and the edits stay marked as unsaved.
        _isNewEntryBeingEdited = false;
        _entrySnapshotBeforeEdit = null;
        IsEditingEntry = false;
        WasDraftRestored = false;
        await SaveVaultAsync();
        RefreshNavigationCollections();
        NotifySelectedEntryViewPropertiesChanged();
    }

    private bool TryResumeDraftEdit(VaultData savedBaseline)
    {
        // Puts the UI back into edit mode on the first entry that differs from the saved vault. An
        // entry missing from the saved vault resumes as a new draft with no snapshot, so
        // cancelling removes it. A changed entry resumes with the saved entry as its snapshot, so
        // cancelling restores the saved values. Deleted entries and any later differing entries
        // are not considered.
        if (_vaultData is null || !HasUnsavedChanges)
        {
            return false;
        }

        var savedById = savedBaseline.Entries.ToDictionary(e => e.Id);

        VaultEntry? editTarget = null;
        VaultEntry? snapshotSource = null;
        var isNewDraft = false;

        foreach (var entry in _vaultData.Entries)
        {
            if (!savedById.TryGetValue(entry.Id, out var savedEntry))
            {
                editTarget = entry;
                snapshotSource = null;
                isNewDraft = true;
                break;
            }

            // Serialized per entry with the same options as the baseline, so equal JSON means no
            // edit in this entry.
            var draftJson = JsonSerializer.Serialize(entry, BaselineJsonOptions);
            var savedJson = JsonSerializer.Serialize(savedEntry, BaselineJsonOptions);
            if (!string.Equals(draftJson, savedJson, StringComparison.Ordinal))
            {
                editTarget = entry;
                snapshotSource = savedEntry;
                isNewDraft = false;
                break;
            }
        }

        if (editTarget is null)
        {
            return false;
        }

        // SelectEntryFromList runs first because it cancels edits and resets the reveal state; the
        // edit fields are set after it.
        SelectEntryFromList(editTarget.Id);
        _isNewEntryBeingEdited = isNewDraft;
        _entrySnapshotBeforeEdit = snapshotSource is null
            ? null
            : JsonSerializer.Serialize(snapshotSource, BaselineJsonOptions);
        IsPasswordRevealedInView = false;
        IsEditingEntry = true;
        WasDraftRestored = true;
        return true;
    }

    public async Task SetCategoryIconAsync(Guid groupId, string? iconName)
    {
        if (_vaultData is null)
        {
            return;
        }

        var group = _vaultData.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null)
        {
            return;
        }

        // A blank name selects the default group icon; any other name goes through the icon
        // catalog's Resolve, whose resolved name is what gets stored.
        var icon = string.IsNullOrWhiteSpace(iconName)
            ? IconCatalog.DefaultGroupIcon
            : IconCatalog.Resolve(iconName);
        group.IconName = icon.Name;

        RefreshNavigationCollections();
        NotifySelectedEntryViewPropertiesChanged();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Get("Vm_CategoryIconChanged");
        await SaveVaultAsync();
    }

    public async Task RenameCategoryAsync(Guid groupId, string newName)
    {
        if (_vaultData is null || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        var group = _vaultData.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null)
        {
            return;
        }

        // The name is trimmed and the matching tree node's label is patched in place instead of
        // rebuilding the tree; the rename is then saved immediately.
        var trimmed = newName.Trim();
        group.Name = trimmed;

        var node = FindGroupNode(TreeNodes, group.Id);
        if (node is not null)
        {
            node.Label = trimmed;
        }

        RefreshGroupOptions();
        RefreshNavigationCollections();
        NotifySelectedEntryViewPropertiesChanged();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_GroupRenamedFormat", trimmed);
        await SaveVaultAsync();
    }

    public async Task DeleteCategoryAsync(Guid groupId, bool deleteEntries = false)
    {
        if (_vaultData is null)
        {
            return;
        }

        var group = _vaultData.Groups.FirstOrDefault(g => g.Id == groupId);
        if (group is null)
        {
            return;
        }

        var name = group.Name;
        // The tree service decides how the group and its entries are removed; if it reports false,
        // nothing else here changes.
        if (!_tree.RemoveGroup(_vaultData, groupId, deleteEntries))
        {
            return;
        }

        // Deleting the category being shown falls back to the All filter so the list does not
        // point at a missing group.
        if (_activeNavFilter == VaultNavFilter.Category && _activeCategoryId == groupId)
        {
            _activeNavFilter = VaultNavFilter.All;
            _activeCategoryId = null;
        }

        // The selected entry is cleared only when it was deleted together with the group; kept
        // entries stay selected.
        if (deleteEntries && SelectedEntry is not null
            && !_vaultData.Entries.Any(e => e.Id == SelectedEntry.Id))
        {
            SelectedEntry = null;
            IsEditingEntry = false;
        }

        RebuildTree(SelectedEntry?.Id);
        RefreshNavigationCollections();
        EnsureSelectedEntryInVisibleList();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_GroupDeletedFormat", name);
        await SaveVaultAsync();
    }

    public void RefreshNavigationCollections()
    {
        CategoryItems.Clear();
        if (_vaultData is not null)
        {
            // Counts use each entry's direct GroupId only, so entries in a child group are not
            // added to their parent's count. Entries with no group are not counted.
            var entryCounts = _vaultData.Entries
                .Where(e => e.GroupId.HasValue)
                .GroupBy(e => e.GroupId!.Value)
                .ToDictionary(g => g.Key, g => g.Count());

            var searching = !string.IsNullOrWhiteSpace(SearchQuery);
            foreach (var group in _vaultData.Groups.OrderBy(g => g.SortIndex))
            {
                var count = entryCounts.TryGetValue(group.Id, out var c) ? c : 0;
                // A category is drawn as selected only with the Category filter on its id and no
                // active search, since search overrides filters.
                var selected = !searching &&
                               _activeNavFilter == VaultNavFilter.Category &&
                               _activeCategoryId == group.Id;
                CategoryItems.Add(new CategoryItemViewModel(group, count, selected, IsSidebarExpanded));
            }
        }

        OnPropertyChanged(nameof(IsAllFilterActive));
        OnPropertyChanged(nameof(IsFavoritesFilterActive));
        OnPropertyChanged(nameof(AllEntriesCount));
        OnPropertyChanged(nameof(FavoritesCount));
        OnPropertyChanged(nameof(AllEntriesCountText));
        OnPropertyChanged(nameof(FavoritesCountBadgeText));
        OnPropertyChanged(nameof(ActiveListTitle));
        NotifySharewareStateChanged();
        // Ends by rebuilding the entry list, so callers get fresh categories, counts and visible
        // entries from a single call.
        RefreshVisibleEntries();
    }

    public void RefreshVisibleEntries()
    {
        VisibleEntries.Clear();

        if (_vaultData is not null)
        {
            var groupNameById = _vaultData.Groups.ToDictionary(g => g.Id, g => g.Name);
            var query = SearchQuery.Trim();

            IEnumerable<VaultEntry> filtered;
            if (!string.IsNullOrEmpty(query))
            {
                // Filter priority: a non-blank query searches all entries and ignores the nav
                // filter, then favorites, then a category's direct entries, otherwise every entry.
                filtered = _vaultData.Entries.Where(e => MatchesQuery(e, query));
            }
            else if (_activeNavFilter == VaultNavFilter.Favorites)
            {
                filtered = _vaultData.Entries.Where(e => e.IsFavorite);
            }
            else if (_activeNavFilter == VaultNavFilter.Category && _activeCategoryId is { } catId)
            {
                filtered = _vaultData.Entries.Where(e => e.GroupId == catId);
            }
            else
            {
                filtered = _vaultData.Entries;
            }

            // Example: by title, "apple" and "Apple" compare equal and are ordered by username; by
            // update time, newer entries come first and equal timestamps fall back to title.
            filtered = _sortByUpdated
                ? filtered.OrderByDescending(e => e.UpdatedAt)
                    .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
                : filtered.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(e => e.Username, StringComparer.CurrentCultureIgnoreCase);

            // The category badge appears only when the list can mix entries from several
            // categories; a single-category list omits it.
            var showCategoryBadge = !string.IsNullOrEmpty(query)
                                  || _activeNavFilter == VaultNavFilter.All
                                  || _activeNavFilter == VaultNavFilter.Favorites;

            foreach (var entry in filtered)
            {
                var categoryLabel = entry.GroupId is { } gid
                                    && groupNameById.TryGetValue(gid, out var name)
                    ? name
                    : string.Empty;

                VisibleEntries.Add(new EntryListItemViewModel(entry, categoryLabel, showCategoryBadge));
            }

            // Drops ids of entries that were deleted from the current selection, before the
            // visible rows are synced with the selection state.
            if (MultiSelection.IsMultiSelectMode)
            {
                var existingIds = _vaultData.Entries.Select(e => e.Id).ToHashSet();
                MultiSelection.Prune(existingIds);
            }
        }

        MultiSelection.SyncVisibleItems(VisibleEntries);
        OnPropertyChanged(nameof(ActiveListTitle));
        OnPropertyChanged(nameof(ActiveListCount));
        OnPropertyChanged(nameof(ActiveListCountText));
        OnPropertyChanged(nameof(HasVisibleEntries));
        OnPropertyChanged(nameof(IsVisibleEntriesEmpty));
    }

    public void EnsureSelectedEntryInVisibleList()
    {
        // Left alone during an edit, because changing the selection would cancel the edit.
        if (_isEditingEntry)
        {
            return;
        }

        if (SelectedEntry is not null && VisibleEntries.Any(v => v.Id == SelectedEntry.Id))
        {
            return;
        }

        // When the selection is no longer visible, the first visible row is selected; with an
        // empty list the detail pane is cleared.
        if (VisibleEntries.Count > 0)
        {
            SelectEntryFromList(VisibleEntries[0].Id);
        }
        else
        {
            SelectedEntry = null;
            NotifySelectedEntryViewPropertiesChanged();
        }
    }

    /// <summary>Stable JSON options for baseline/draft comparison.</summary>
    private static readonly JsonSerializerOptions BaselineJsonOptions = new();

    public async Task<bool> CreateOrUnlockAsync(string masterPassword, string? confirmPassword = null)
    {
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(masterPassword))
        {
            ErrorMessage = Strings.Get("Vm_EnterMasterPassword");
            return false;
        }

        // The length and confirmation checks apply only when creating a vault; unlocking checks
        // only that the input is not blank, so vaults created under other rules still open.
        if (!VaultExists && masterPassword.Length < MinMasterPasswordLength)
        {
            ErrorMessage = Strings.Format("Audit_TooShort", masterPassword.Length, MinMasterPasswordLength);
            return false;
        }

        if (!VaultExists && masterPassword != confirmPassword)
        {
            ErrorMessage = Strings.Get("Vm_PasswordsDoNotMatch");
            return false;
        }

        IsBusy = true;
        WasDraftRestored = false;
        try
        {
            VaultData? savedBaselineForResume = null;
            var draftLoaded = false;
            if (VaultExists)
            {
                var envelope = await _storage.LoadEnvelopeAsync();
                // Key derivation runs on a worker thread. The unlock result tells which slot the
                // password opened, primary or duress, along with that slot's key, salt and KDF
                // parameters.
                var unlock = await Task.Run(() => _crypto.UnlockWithPassword(envelope, masterPassword));
                _activeKey = unlock.Key;
                _activeSalt = unlock.Salt;
                _activeKdfParams = unlock.KdfParams;
                _activeSlotKind = unlock.SlotKind;
                // A primary unlock counts a duress slot if the decrypted data says so or if a
                // version 2 envelope carries a secondary slot. A duress unlock always yields
                // false. When only the envelope shows the slot, the flag is written into the data,
                // which then becomes part of the baseline.
                var hadDuressSlot = unlock.SlotKind == VaultSlotKind.Primary
                    && (unlock.Data.HasDuressSlot || (envelope.Version == 2
                        && envelope.SecondarySlot is not null));
                if (hadDuressSlot && !unlock.Data.HasDuressSlot)
                {
                    unlock.Data.HasDuressSlot = true;
                }
                _hasDuressSlot = hadDuressSlot;
                // The baseline is captured from the saved vault before any draft replaces
                // _vaultData, so whatever the draft changed shows up as unsaved changes.
                savedBaselineForResume = unlock.Data;
                CaptureSavedBaseline(unlock.Data);
                _vaultData = unlock.Data;

                // Drafts are considered only for primary unlocks, since drafts are never written
                // in a duress session.
                if (_activeSlotKind == VaultSlotKind.Primary && _storage.DraftExists())
                {
                    try
                    {
                        var draftEnvelope = await _storage.LoadEnvelopeAsync(_storage.DefaultDraftPath);
                        var draftSalt = Convert.FromBase64String(draftEnvelope.Salt);
                        // Draft and vault may have different salts when only the master password was
                        // changed (vault.dat updated, draft still encrypted with the previous key/salt).
                        // Reuse the unlock key when salts match; otherwise derive from both the current
                        // master password and the draft's original salt.
                        _vaultData = await Task.Run(() =>
                        {
                            // Equal salts mean the draft was written with the current session key.
                            // Otherwise a key is derived from the typed password and the draft's
                            // own salt and KDF parameters, which covers a draft written before a
                            // master password change.
                            var useUnlockKey = CryptographicOperations.FixedTimeEquals(draftSalt, unlock.Salt);
                            var draftKey = useUnlockKey
                                ? unlock.Key
                                : _crypto.DeriveKey(masterPassword, draftSalt, draftEnvelope.KdfParams);
                            try
                            {
                                return _crypto.DecryptVault(draftEnvelope, draftKey);
                            }
                            finally
                            {
                                // Only the temporary key derived for the draft is zeroed; the
                                // unlock key remains the session key.
                                if (!useUnlockKey)
                                {
                                    CryptographicOperations.ZeroMemory(draftKey);
                                }
                            }
                        });
                        draftLoaded = true;
                    }
                    catch
                    {
                        // Stale or incompatible draft — discard and proceed with committed vault only.
                        _storage.DeleteDraft();
                    }
                }
            }
            else
            {
                // A new vault gets a fresh salt, default KDF parameters and a dummy secondary
                // slot, so its envelope has a secondary slot from the start. The first save also
                // writes a backup.
                var salt = _crypto.GenerateSalt();
                var kdfParams = new KdfParameters();
                var data = new VaultData();
                var (key, envelope) = await Task.Run(() =>
                {
                    var derivedKey = _crypto.DeriveKey(masterPassword, salt, kdfParams);
                    var dummySlot = _crypto.CreateDummySecondarySlot(kdfParams);
                    var created = _crypto.EncryptVault(data, derivedKey, salt, kdfParams, dummySlot);
                    return (derivedKey, created);
                });
                await _storage.SaveEnvelopeAsync(envelope, createBackup: true);
                _activeKey = key;
                _activeSalt = salt;
                _activeKdfParams = kdfParams;
                _activeSlotKind = VaultSlotKind.Primary;
                _hasDuressSlot = false;
                _vaultData = data;
                CaptureSavedBaseline(data);
                IsFavoritesExpanded = false;
                VaultExists = true;
            }

            if (_vaultData is not null)
            {
                // Runs after the baseline is captured, so if flattening changes the group
                // structure, the UpdateHasUnsavedChanges call below reports it as an unsaved
                // change.
                _tree.FlattenLegacyNestedGroups(_vaultData);
            }

            UpdateHasUnsavedChanges();
            // Pruning removes states for group ids absent from the loaded vault; skipping it in a
            // duress session keeps the decoy vault's groups from erasing the primary vault's saved
            // states.
            if (!IsDuressSession)
            {
                PruneGroupExpandedStates();
            }
            // Always rebuild [All Entries] and the sidebar from the fully loaded vault (including draft).
            RebuildTree();
            RefreshNavigationCollections();
            // If a draft was loaded and an edit is resumed, the selection stays on the resumed
            // entry. Otherwise a draft that matches the saved vault is deleted and the first
            // visible entry is selected.
            if (!draftLoaded || savedBaselineForResume is null || !TryResumeDraftEdit(savedBaselineForResume))
            {
                if (draftLoaded && !HasUnsavedChanges && !IsDuressSession)
                {
                    _storage.DeleteDraft();
                }

                EnsureSelectedEntryInVisibleList();
            }

            // Any token from a previous session is cancelled before a new one is issued, then the
            // first audit is started without being awaited.
            _sessionCts?.Cancel();
            _sessionCts?.Dispose();
            _sessionCts = new CancellationTokenSource();
            IsUnlocked = true;
            _ = RunLocalAuditInBackgroundAsync();
            return true;
        }
        catch (CryptographicException)
        {
            // A wrong password and a damaged file both surface as this exception and get the same
            // message.
            ErrorMessage = Strings.Get("Vm_InvalidMasterPasswordOrCorrupted");
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format("Vm_ErrorFormat", ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<bool> UnlockWithKeyAsync(byte[] vaultKey)
    {
        ArgumentNullException.ThrowIfNull(vaultKey);

        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;

        if (!VaultExists)
        {
            ErrorMessage = Strings.Get("Vm_VaultDoesNotExist");
            return false;
        }

        IsBusy = true;
        WasDraftRestored = false;
        // Works on a clone, so the caller may zero its own array. On success the clone becomes
        // _activeKey; on failure it is zeroed in the catch blocks.
        var keyCopy = (byte[])vaultKey.Clone();
        try
        {
            var envelope = await _storage.LoadEnvelopeAsync();
            var salt = Convert.FromBase64String(envelope.Salt);
            var kdfParams = envelope.KdfParams;
            var decrypted = await Task.Run(() => _crypto.DecryptVault(envelope, keyCopy));
            _activeKey = keyCopy;
            _activeSalt = salt;
            _activeKdfParams = kdfParams;
            _activeSlotKind = VaultSlotKind.Primary;
            var hadDuressSlot = decrypted.HasDuressSlot
                || (envelope.Version == 2
                    && envelope.SecondarySlot is not null);
            if (hadDuressSlot && !decrypted.HasDuressSlot)
            {
                decrypted.HasDuressSlot = true;
            }
            _hasDuressSlot = hadDuressSlot;
            var savedBaseline = decrypted;
            var draftLoaded = false;
            CaptureSavedBaseline(decrypted);
            _vaultData = decrypted;
            if (_storage.DraftExists())
            {
                try
                {
                    var draftEnvelope = await _storage.LoadEnvelopeAsync(_storage.DefaultDraftPath);
                    var draftSalt = Convert.FromBase64String(draftEnvelope.Salt);
                    // With a key but no password, a draft can only be opened when its salt matches
                    // the vault's; a draft with a different salt is deleted.
                    if (!CryptographicOperations.FixedTimeEquals(draftSalt, salt))
                    {
                        _storage.DeleteDraft();
                    }
                    else
                    {
                        var resumed = await Task.Run(() => _crypto.DecryptVault(draftEnvelope, keyCopy));
                        _vaultData = resumed;
                        draftLoaded = true;
                    }
                }
                catch
                {
                    // Draft may be stale or encrypted with a different key (e.g. master password changed).
                    _storage.DeleteDraft();
                }
            }

            if (_vaultData is not null)
            {
                _tree.FlattenLegacyNestedGroups(_vaultData);
            }

            UpdateHasUnsavedChanges();
            PruneGroupExpandedStates();
            RebuildTree();
            RefreshNavigationCollections();
            if (!draftLoaded || !TryResumeDraftEdit(savedBaseline))
            {
                if (draftLoaded && !HasUnsavedChanges && !IsDuressSession)
                {
                    _storage.DeleteDraft();
                }

                EnsureSelectedEntryInVisibleList();
            }

            _sessionCts?.Cancel();
            _sessionCts?.Dispose();
            _sessionCts = new CancellationTokenSource();
            IsUnlocked = true;
            _ = RunLocalAuditInBackgroundAsync();
            return true;
        }
        catch (CryptographicException)
        {
            CryptographicOperations.ZeroMemory(keyCopy);
            ErrorMessage = Strings.Get("Vm_QuickUnlockKeyStale");
            return false;
        }
        catch (Exception ex)
        {
            CryptographicOperations.ZeroMemory(keyCopy);
            ErrorMessage = Strings.Format("Vm_UnlockErrorFormat", ex.Message);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Verifies the current master password against the active session key (after unlock).</summary>
    public async Task<bool> VerifyMasterPasswordAsync(string masterPassword)
    {
        // Clones the session key and salt before the worker starts, so a Lock during derivation
        // cannot zero the array being compared; the clone is zeroed afterwards. Returns false
        // while locked or for blank input.
        if (!IsUnlocked || _activeKey is null || _activeSalt is null || string.IsNullOrWhiteSpace(masterPassword))
        {
            return false;
        }

        var expectedKey = (byte[])_activeKey.Clone();
        var salt = (byte[])_activeSalt.Clone();
        var kdfParams = _activeKdfParams;
        return await Task.Run(() =>
        {
            try
            {
                return _crypto.VerifyMasterPassword(masterPassword, expectedKey, salt, kdfParams);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(expectedKey);
            }
        });
    }

    public async Task<(bool Success, string? ErrorMessage)> ChangeMasterPasswordAsync(
        string currentPassword,
        string newPassword,
        string confirmNewPassword)
    {
        if (!IsUnlocked || _vaultData is null || _activeKey is null || _activeSalt is null)
        {
            return (false, Strings.Get("Vm_VaultLocked"));
        }

        if (string.IsNullOrWhiteSpace(currentPassword))
        {
            return (false, Strings.Get("Vm_EnterCurrentMasterPassword"));
        }

        if (string.IsNullOrWhiteSpace(newPassword))
        {
            return (false, Strings.Get("Vm_EnterNewMasterPassword"));
        }

        if (newPassword.Length < MinMasterPasswordLength)
        {
            return (false, Strings.Format("Audit_TooShort", newPassword.Length, MinMasterPasswordLength));
        }

        if (newPassword != confirmNewPassword)
        {
            return (false, Strings.Get("Vm_NewPasswordsDoNotMatch"));
        }

        // The current password is checked against the session key before any work, so the unlocked
        // session alone cannot change the password.
        if (!await VerifyMasterPasswordAsync(currentPassword))
        {
            return (false, Strings.Get("Vm_CurrentMasterPasswordInvalid"));
        }

        IsBusy = true;
        try
        {
            // A fresh salt is generated while the KDF parameters are kept, falling back to
            // defaults when none are active.
            var newSalt = _crypto.GenerateSalt();
            var kdfParams = _activeKdfParams ?? new KdfParameters();
            var vaultSnapshot = _vaultData;
            var slotKind = _activeSlotKind;
            var existingEnvelope = _storage.VaultExists()
                ? await _storage.LoadEnvelopeAsync()
                : null;

            var (newKey, newEnvelope) = await Task.Run(() =>
            {
                var derivedKey = _crypto.DeriveKey(newPassword, newSalt, kdfParams);
                // An envelope with a secondary slot gets only the active slot rewritten, which
                // keeps the other slot intact; otherwise a new envelope is built with a dummy
                // secondary slot. A duress session therefore changes only the duress slot's
                // password.
                var envelope = existingEnvelope?.SecondarySlot is not null
                    ? _crypto.UpdateEnvelopeSlot(existingEnvelope, vaultSnapshot, derivedKey, newSalt, kdfParams, slotKind)
                    : _crypto.EncryptVault(vaultSnapshot, derivedKey, newSalt, kdfParams, _crypto.CreateDummySecondarySlot(kdfParams));
                return (derivedKey, envelope);
            });

            // Written without a backup. The draft is deleted because it was encrypted with the old
            // key.
            await _storage.SaveEnvelopeAsync(newEnvelope, createBackup: false);
            if (!IsDuressSession)
            {
                _storage.DeleteDraft();
            }

            // The old key is zeroed only after the new envelope is on disk; if anything above
            // throws, the catch returns an error and the old key stays active.
            CryptographicOperations.ZeroMemory(_activeKey);
            _activeKey = newKey;
            _activeSalt = newSalt;
            _activeKdfParams = kdfParams;
            CaptureSavedBaseline(vaultSnapshot);
            UpdateHasUnsavedChanges();
            StatusMessage = Strings.Get("Vm_MasterPasswordChanged");
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, Strings.Format("Vm_ChangeMasterPasswordFailed", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<(bool Success, string? ErrorMessage)> SetDuressPasswordAsync(
        string currentMasterPassword,
        string duressPassword,
        string confirmDuressPassword,
        bool useStarterEntries)
    {
        if (!IsUnlocked || _vaultData is null || _activeKey is null || _activeSalt is null || IsDuressSession)
        {
            return (false, Strings.Get("Vm_RequiresMainVaultUnlocked"));
        }

        if (string.IsNullOrWhiteSpace(currentMasterPassword))
        {
            return (false, Strings.Get("Vm_EnterCurrentMasterPassword"));
        }

        if (string.IsNullOrWhiteSpace(duressPassword))
        {
            return (false, Strings.Get("Vm_EnterDuressPassword"));
        }

        if (duressPassword.Length < MinMasterPasswordLength)
        {
            return (false, Strings.Format("Audit_TooShort", duressPassword.Length, MinMasterPasswordLength));
        }

        if (duressPassword != confirmDuressPassword)
        {
            return (false, Strings.Get("Vm_DuressPasswordsDoNotMatch"));
        }

        // Compared ordinally, so a duress password that differs from the master only by letter
        // case is accepted.
        if (string.Equals(duressPassword, currentMasterPassword, StringComparison.Ordinal))
        {
            return (false, Strings.Get("Vm_DuressMustDifferFromMaster"));
        }

        if (!await VerifyMasterPasswordAsync(currentMasterPassword))
        {
            return (false, Strings.Get("Vm_CurrentMasterPasswordInvalid"));
        }

        IsBusy = true;
        try
        {
            // The decoy vault is either filled with starter entries or left empty; it replaces any
            // earlier duress slot.
            var decoyVault = useStarterEntries
                ? _duressStarter.CreateStarterVault()
                : new VaultData();

            var duressSalt = _crypto.GenerateSalt();
            var duressKdf = _activeKdfParams ?? new KdfParameters();
            var previousHasDuress = _vaultData.HasDuressSlot;
            // The flag is set before encryption so it is stored inside the primary payload; the
            // catch below restores the old value if encryption or the write fails.
            _vaultData.HasDuressSlot = true;

            var primarySnapshot = _vaultData;
            // The primary key is cloned so the worker can zero its copy without touching the
            // session key.
            var primaryKey = (byte[])_activeKey.Clone();
            var primarySalt = (byte[])_activeSalt.Clone();
            var primaryKdf = _activeKdfParams;

            try
            {
                var newEnvelope = await Task.Run(() =>
                {
                    var duressKey = _crypto.DeriveKey(duressPassword, duressSalt, duressKdf);
                    try
                    {
                        var secondarySlot = _crypto.EncryptSecondarySlot(
                            decoyVault,
                            duressKey,
                            duressSalt,
                            duressKdf,
                            3);
                        return _crypto.EncryptVault(
                            primarySnapshot,
                            primaryKey,
                            primarySalt,
                            primaryKdf,
                            secondarySlot);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(duressKey);
                        CryptographicOperations.ZeroMemory(primaryKey);
                    }
                });

                await _storage.SaveEnvelopeAsync(newEnvelope, createBackup: true);
                // Only after the write succeeds is the duress state recorded and the baseline
                // recaptured, which also covers the changed flag.
                _hasDuressSlot = true;
                CaptureSavedBaseline(_vaultData);
                StatusMessage = Strings.Get("Vm_DuressConfigured");
                return (true, null);
            }
            catch
            {
                _vaultData.HasDuressSlot = previousHasDuress;
                throw;
            }
        }
        catch (Exception ex)
        {
            return (false, Strings.Format("Vm_SaveDuressFailed", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task<(bool Success, string? ErrorMessage)> RemoveDuressPasswordAsync(string currentMasterPassword)
    {
        if (!IsUnlocked || _vaultData is null || _activeKey is null || _activeSalt is null || IsDuressSession)
        {
            return (false, Strings.Get("Vm_RequiresMainVaultUnlocked"));
        }

        if (string.IsNullOrWhiteSpace(currentMasterPassword))
        {
            return (false, Strings.Get("Vm_EnterCurrentMasterPassword"));
        }

        if (!await VerifyMasterPasswordAsync(currentMasterPassword))
        {
            return (false, Strings.Get("Vm_CurrentMasterPasswordInvalid"));
        }

        IsBusy = true;
        try
        {
            var previousHasDuress = _vaultData.HasDuressSlot;
            // The flag is cleared before encryption and restored in the catch if the write fails,
            // the same pattern as setting a duress password.
            _vaultData.HasDuressSlot = false;

            var primarySnapshot = _vaultData;
            var primaryKey = (byte[])_activeKey.Clone();
            var primarySalt = (byte[])_activeSalt.Clone();
            var primaryKdf = _activeKdfParams;

            try
            {
                var newEnvelope = await Task.Run(() =>
                {
                    try
                    {
                        // Replacing the slot with a dummy keeps the envelope shape of a vault that
                        // has one.
                        var dummySlot = _crypto.CreateDummySecondarySlot(primaryKdf);
                        return _crypto.EncryptVault(
                            primarySnapshot,
                            primaryKey,
                            primarySalt,
                            primaryKdf,
                            dummySlot);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(primaryKey);
                    }
                });

                await _storage.SaveEnvelopeAsync(newEnvelope, createBackup: false);
                _hasDuressSlot = false;
                CaptureSavedBaseline(_vaultData);
                StatusMessage = Strings.Get("Vm_DuressRemoved");
                return (true, null);
            }
            catch
            {
                _vaultData.HasDuressSlot = previousHasDuress;
                throw;
            }
        }
        catch (Exception ex)
        {
            return (false, Strings.Format("Vm_RemoveDuressFailed", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns a clone, so the caller owns and can zero it while the session key stays intact; null
    /// while locked.
    /// </summary>
    public byte[]? GetActiveKeyCopy() =>
        _activeKey is not null ? (byte[])_activeKey.Clone() : null;

    public void UpdateSelectedEntryReprompt(bool requireReprompt)
    {
        // Returns without touching UpdatedAt when the value is unchanged, so toggling to the same
        // state does not mark the vault as modified.
        if (SelectedEntry is null || SelectedEntry.RequireMasterPasswordReprompt == requireReprompt)
        {
            return;
        }

        SelectedEntry.RequireMasterPasswordReprompt = requireReprompt;
        SelectedEntry.UpdatedAt = DateTimeOffset.UtcNow;
        UpdateHasUnsavedChanges();
    }

    public void UpdateSelectedEntryAutoType(bool enabled, string? sequence, string? windowTitlePattern)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        // Blank values are stored as null and the title pattern is trimmed, while the sequence is
        // kept as typed. Example: a pattern of "  *Login*  " is stored as "*Login*", and a pattern
        // of "   " as null.
        var normalizedSequence = string.IsNullOrWhiteSpace(sequence) ? null : sequence;
        var normalizedPattern = string.IsNullOrWhiteSpace(windowTitlePattern) ? null : windowTitlePattern.Trim();
        if (SelectedEntry.AutoTypeEnabled == enabled
            && string.Equals(SelectedEntry.AutoTypeSequence, normalizedSequence, StringComparison.Ordinal)
            && string.Equals(SelectedEntry.AutoTypeWindowTitlePattern, normalizedPattern, StringComparison.Ordinal))
        {
            return;
        }

        SelectedEntry.AutoTypeEnabled = enabled;
        SelectedEntry.AutoTypeSequence = normalizedSequence;
        SelectedEntry.AutoTypeWindowTitlePattern = normalizedPattern;
        SelectedEntry.UpdatedAt = DateTimeOffset.UtcNow;
        UpdateHasUnsavedChanges();
    }

    public async Task AddGroupAsync(string name)
    {
        if (_vaultData is null || string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Example: existing sort indexes 0, 3 and 1 give the new group 4; with no groups it gets
        // 0.
        var nextIndex = _vaultData.Groups.Count == 0
            ? 0
            : _vaultData.Groups.Max(g => g.SortIndex) + 1;
        var group = new VaultGroup { Name = name.Trim(), IconName = "folder", SortIndex = nextIndex };
        var groupNode = new VaultTreeNodeViewModel(group);
        _vaultData.Groups.Add(group);
        // The group node is inserted directly rather than rebuilding the tree, and the new
        // category is then selected as the active filter.
        InsertGroupNode(TreeNodes, groupNode);
        RefreshGroupOptions();
        SelectNavFilter(VaultNavFilter.Category, group.Id);
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_GroupAddedFormat", group.Name);
        await SaveVaultAsync();
    }

    public async Task RenameSelectedGroupAsync(string newName)
    {
        if (_vaultData is null || SelectedGroup is null || string.IsNullOrWhiteSpace(newName))
        {
            return;
        }

        // The group is renamed and its tree node relabelled in place. This method does not call
        // SaveVaultAsync, so the rename stays pending until the next save.
        var trimmed = newName.Trim();
        SelectedGroup.Name = trimmed;

        var node = FindGroupNode(TreeNodes, SelectedGroup.Id);
        if (node is not null)
        {
            node.Label = trimmed;
        }

        RefreshGroupOptions();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_GroupRenamedFormat", trimmed);
    }

    public async Task DeleteSelectedGroupAsync(bool deleteEntries = false)
    {
        if (_vaultData is null || SelectedGroup is null)
        {
            return;
        }

        var group = SelectedGroup;
        var name = group.Name;

        // The tree is patched in place. When entries are kept, every ungrouped entry that is not
        // yet in the tree and matches the current query is added at the root; with a blank query
        // every such entry matches.
        if (_tree.RemoveGroup(_vaultData, group.Id, deleteEntries))
        {
            var node = FindGroupNode(TreeNodes, group.Id);
            if (node is not null)
            {
                RemoveNode(TreeNodes, node, null, out _);
                if (!deleteEntries)
                {
                    var q = SearchQuery.Trim();
                    foreach (var entry in _vaultData.Entries.Where(e => e.GroupId is null && FindEntryNode(TreeNodes, e.Id) is null))
                    {
                        if (MatchesQuery(entry, q))
                        {
                            TreeNodes.Add(new VaultTreeNodeViewModel(entry));
                        }
                    }
                }
            }

            SelectedTreeNode = null;
            RefreshGroupOptions();
            // Favorites are refreshed only when entries were deleted, since kept entries stay
            // favorites.
            if (deleteEntries)
            {
                RefreshFavorites();
            }

            UpdateHasUnsavedChanges();
            StatusMessage = Strings.Format("Vm_GroupDeletedFormat", name);
        }
    }

    public IReadOnlyList<EntryTemplate> GetAvailableTemplates() => _templates.GetAllTemplates(_vaultData);

    public async Task<bool> AddNewEntryAsync(string? templateId = null)
    {
        if (_vaultData is null)
        {
            return false;
        }

        // The shareware gate is checked before any state changes; when it blocks, only a status
        // message is set.
        if (!CanAddEntry)
        {
            StatusMessage = Strings.Format("Shareware_AddEntryBlockedFormat", MinMasterPasswordLength);
            return false;
        }

        if (IsEditingEntry)
        {
            CancelEditEntry();
        }

        var template = _templates.ResolveTemplate(_vaultData, templateId);

        // With a category filter active, the entry goes into that category; otherwise it goes into
        // the selected group, or the root when none is selected.
        var targetGroupId = _activeNavFilter == VaultNavFilter.Category ? _activeCategoryId : SelectedGroup?.Id;
        // Example: sibling sort indexes 0, 1 and 5 give 6; with no siblings the max is null and
        // the new entry gets 0.
        var maxSort = _vaultData.Entries.Where(e => e.GroupId == targetGroupId).Select(e => (int?)e.SortIndex).Max();
        var sort = maxSort.HasValue ? maxSort.Value + 1 : 0;

        // The login template gets the plain new-entry title and other templates put their name
        // into it. From the Favorites view the new entry starts as a favorite. Templates that show
        // a password get a generated 20-character password.
        var entry = new VaultEntry
        {
            Title = string.Equals(template.Id, "login", StringComparison.OrdinalIgnoreCase)
                ? Strings.Get("Main_NewEntry")
                : Strings.Format("Vm_NewEntryWithTemplateFormat", template.Name),
            GroupId = targetGroupId,
            SortIndex = sort,
            IsFavorite = _activeNavFilter == VaultNavFilter.Favorites,
            Password = template.ShowPassword
                ? _generator.Generate(length: 20)
                : string.Empty
        };

        // Without overwrite, template defaults only fill values the entry does not set already.
        _templates.ApplyTemplate(entry, template, clearEmptyFields: false);

        _vaultData.Entries.Add(entry);
        var node = new VaultTreeNodeViewModel(entry);
        // When the target group has no node in the tree, the entry is added at the root of the
        // tree while its GroupId still names the group.
        if (targetGroupId is { } gid)
        {
            var parent = FindGroupNode(TreeNodes, gid);
            if (parent is not null)
            {
                parent.IsExpanded = true;
                parent.Children.Add(node);
            }
            else
            {
                TreeNodes.Add(node);
            }
        }
        else
        {
            TreeNodes.Add(node);
        }

        // Selecting the node sets SelectedEntry through the setter, and the edit then begins with
        // isNew so that cancelling removes this entry.
        SelectedTreeNode = node;
        RefreshNavigationCollections();
        BeginEditEntry(isNew: true);
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_EntryAddedWithTemplateFormat", template.Name);
        return true;
    }

    public void ApplyTemplateToSelectedEntry(string templateId)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        var template = _templates.ResolveTemplate(_vaultData, templateId);
        // Overwrite replaces the entry's template-controlled fields and custom fields; the change
        // is pending, not saved.
        _templates.ApplyTemplate(SelectedEntry, template, clearEmptyFields: true);
        RefreshCustomFields();
        NotifyStandardFieldVisibilityChanged();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_EntryTemplateChangedFormat", template.Name);
    }

    public void RefreshCustomFields()
    {
        // Each item wraps one of the entry's CustomField objects, so edits made through an item
        // change the entry directly.
        CustomFieldItems.Clear();
        if (SelectedEntry is null)
        {
            OnPropertyChanged(nameof(HasCustomFields));
            return;
        }

        foreach (var field in SelectedEntry.CustomFields)
        {
            CustomFieldItems.Add(new CustomFieldItemViewModel(field));
        }

        OnPropertyChanged(nameof(HasCustomFields));
    }

    public CustomFieldItemViewModel? AddCustomField(string name = "", bool isHidden = false)
    {
        if (SelectedEntry is null)
        {
            return null;
        }

        // The field starts with an empty value and is added to both the entry and the item list,
        // so the two stay in the same order.
        var field = new CustomField { Name = name, Value = string.Empty, IsHidden = isHidden };
        SelectedEntry.CustomFields.Add(field);
        var vm = new CustomFieldItemViewModel(field);
        CustomFieldItems.Add(vm);
        OnPropertyChanged(nameof(HasCustomFields));
        UpdateHasUnsavedChanges();
        return vm;
    }

    public void RemoveCustomField(CustomFieldItemViewModel item)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        SelectedEntry.CustomFields.Remove(item.Model);
        CustomFieldItems.Remove(item);
        OnPropertyChanged(nameof(HasCustomFields));
        UpdateHasUnsavedChanges();
    }

    public void MoveCustomField(CustomFieldItemViewModel item, int delta)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        // Example: with three fields, moving index 2 by -1 swaps it with index 1; moving index 0
        // by -1 or index 2 by +1 is ignored. The entry's list and the item list move together.
        var index = CustomFieldItems.IndexOf(item);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= CustomFieldItems.Count)
        {
            return;
        }

        SelectedEntry.CustomFields.RemoveAt(index);
        SelectedEntry.CustomFields.Insert(target, item.Model);
        CustomFieldItems.Move(index, target);
        UpdateHasUnsavedChanges();
    }

    public async Task SaveCustomTemplateAsync(EntryTemplate template)
    {
        if (_vaultData is null)
        {
            return;
        }

        // A clone is stored, so later edits to the caller's template object do not reach the
        // vault. It is marked not built-in and replaces any custom template with the same id,
        // compared case-insensitively.
        var cloned = EntryTemplateService.CloneTemplate(template);
        cloned.IsBuiltIn = false;
        var existing = _vaultData.CustomTemplates.FindIndex(t => string.Equals(t.Id, cloned.Id, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
        {
            _vaultData.CustomTemplates[existing] = cloned;
        }
        else
        {
            _vaultData.CustomTemplates.Add(cloned);
        }

        NotifyStandardFieldVisibilityChanged();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Format("Vm_TemplateSavedFormat", cloned.Name);
        await SaveVaultAsync();
    }

    public async Task DeleteCustomTemplateAsync(string templateId)
    {
        if (_vaultData is null)
        {
            return;
        }

        // Ids are compared case-insensitively; nothing is saved when no template matched.
        var removed = _vaultData.CustomTemplates.RemoveAll(t => string.Equals(t.Id, templateId, StringComparison.OrdinalIgnoreCase));
        if (removed > 0)
        {
            NotifyStandardFieldVisibilityChanged();
            UpdateHasUnsavedChanges();
            StatusMessage = Strings.Get("Vm_TemplateDeleted");
            await SaveVaultAsync();
        }
    }

    public void GeneratePasswordForSelected()
    {
        if (SelectedEntry is null)
        {
            return;
        }

        // The history record for the old password is made at the next SaveVaultAsync, which
        // compares against the saved password map. Raising SelectedEntry makes bindings read the
        // new password.
        SelectedEntry.Password = _generator.Generate(length: 20);
        OnPropertyChanged(nameof(SelectedEntry));
        UpdateHasUnsavedChanges();
    }

    public void SetSelectedEntryIcon(string? iconName)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        var icon = IconCatalog.Resolve(iconName);
        // The "key" icon is stored as null. The color follows the new icon's default only when the
        // entry had no color or still had the old icon's default color; a color the user picked is
        // kept.
        var normalized = icon.Name == "key" ? null : icon.Name;
        var hadNoColor = string.IsNullOrEmpty(SelectedEntry.IconColor);
        var previousDefaultColor = IconCatalog.Resolve(SelectedEntry.IconName).DefaultColorHex;
        SelectedEntry.IconName = normalized;
        if ((hadNoColor || string.Equals(SelectedEntry.IconColor, previousDefaultColor, StringComparison.OrdinalIgnoreCase))
            && icon.DefaultColorHex is not null)
        {
            SelectedEntry.IconColor = icon.DefaultColorHex;
        }

        NotifySelectedEntryIconChanged();
    }

    public void SetSelectedEntryIconColor(string? colorHex)
    {
        if (SelectedEntry is null)
        {
            return;
        }

        // The catalog normalizes the color string before it is stored.
        SelectedEntry.IconColor = IconCatalog.NormalizeColorHex(colorHex);
        NotifySelectedEntryIconChanged();
    }

    private void NotifySelectedEntryIconChanged()
    {
        // Patches the tree node and the list row in place, then recomputes the unsaved flag.
        OnPropertyChanged(nameof(SelectedEntryIconName));
        OnPropertyChanged(nameof(SelectedEntryIconColor));
        if (SelectedEntry is not null)
        {
            var node = FindEntryNode(TreeNodes, SelectedEntry.Id);
            if (node is not null)
            {
                node.IconName = SelectedEntry.IconName;
                node.IconColor = SelectedEntry.IconColor;
            }

            var listItem = VisibleEntries.FirstOrDefault(v => v.Id == SelectedEntry.Id);
            if (listItem is not null)
            {
                listItem.IconName = SelectedEntry.IconName;
                listItem.IconColor = SelectedEntry.IconColor;
            }
        }

        UpdateHasUnsavedChanges();
    }

    public async Task SaveVaultAsync()
    {
        if (_vaultData is null || _activeKey is null || _activeSalt is null)
        {
            return;
        }

        // Example: an entry saved with "old1" and now holding "new2" gets "old1" recorded in its
        // history and a new UpdatedAt. Entries with no saved password, or whose saved password was
        // empty, are skipped.
        foreach (var entry in _vaultData.Entries)
        {
            if (_savedPasswordsByEntryId.TryGetValue(entry.Id, out var previousPassword)
                && !string.IsNullOrEmpty(previousPassword)
                && !string.Equals(previousPassword, entry.Password, StringComparison.Ordinal))
            {
                _passwordHistory.RecordPasswordChange(entry, previousPassword);
                entry.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }

        if (SelectedEntry is not null)
        {
            // The selected entry gets a fresh timestamp on every save, whether or not it was
            // changed.
            SelectedEntry.UpdatedAt = DateTimeOffset.UtcNow;
        }

        IsBusy = true;
        try
        {
            EncryptedVaultEnvelope envelope;
            // An envelope read back with a secondary slot has only the active slot rewritten,
            // which preserves the other slot; otherwise a new envelope with a dummy secondary slot
            // is written.
            if (_storage.VaultExists())
            {
                var existing = await _storage.LoadEnvelopeAsync();
                envelope = existing.SecondarySlot is not null
                    ? _crypto.UpdateEnvelopeSlot(
                        existing,
                        _vaultData,
                        _activeKey,
                        _activeSalt,
                        _activeKdfParams,
                        _activeSlotKind)
                    : _crypto.EncryptVault(
                        _vaultData,
                        _activeKey,
                        _activeSalt,
                        _activeKdfParams,
                        _crypto.CreateDummySecondarySlot(_activeKdfParams));
            }
            else
            {
                envelope = _crypto.EncryptVault(
                    _vaultData,
                    _activeKey,
                    _activeSalt,
                    _activeKdfParams,
                    _crypto.CreateDummySecondarySlot(_activeKdfParams));
            }

            // Writes with a backup. If anything here throws, the baseline is not recaptured and
            // the changes stay marked as unsaved.
            await _storage.SaveEnvelopeAsync(envelope, createBackup: true);
            // Committing must clear any interrupted-edit draft, or the next unlock would
            // treat it as unsaved work and re-open the old edit state.
            if (!IsDuressSession)
            {
                _storage.DeleteDraft();
            }
            // The new baseline holds the just-written state, so HasUnsavedChanges turns false and
            // the password map now has the current passwords.
            CaptureSavedBaseline(_vaultData);
            RefreshPasswordHistory();
            SyncSelectedEntryInTree();
            _ = RunLocalAuditInBackgroundAsync();
            StatusMessage = Strings.Format("Vm_VaultSavedFormat", DateTime.Now.ToString("HH:mm:ss"));
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format("Vm_VaultSaveFailedFormat", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Writes the current in-memory vault, encrypted with the session key and salt, to the separate
    /// draft file. CreateOrUnlockAsync and UnlockWithKeyAsync read it back and TryResumeDraftEdit
    /// reopens the edit.
    /// </summary>
    public async Task SaveDraftAsync()
    {
        if (_vaultData is null || _activeKey is null || _activeSalt is null)
        {
            return;
        }

        // Autosave draft only while editing and only once there are unsaved changes.
        if (!IsEditingEntry || !HasUnsavedChanges)
        {
            return;
        }

        if (IsDuressSession)
        {
            return;
        }

        // No secondary slot is passed, and the draft is written only outside duress sessions.
        var envelope = _crypto.EncryptVault(_vaultData, _activeKey, _activeSalt, _activeKdfParams);
        await _storage.SaveDraftEnvelopeAsync(envelope);
    }

    public void DiscardUnsavedChanges()
    {
        if (_vaultData is null || _savedVaultBaselineEnvelope is null || _activeKey is null)
        {
            return;
        }

        // Decrypts the saved copy, so the discard works without reading the vault file. Ids are
        // taken before _vaultData is replaced, so the same entry and group can be selected in the
        // restored vault.
        var restored = _crypto.DecryptVault(_savedVaultBaselineEnvelope, _activeKey);
        var selectedEntryId = SelectedEntry?.Id;
        var selectedGroupId = SelectedGroup?.Id;

        _isNewEntryBeingEdited = false;
        _entrySnapshotBeforeEdit = null;
        IsEditingEntry = false;
        WasDraftRestored = false;

        _vaultData = restored;
        if (!IsDuressSession)
        {
            _storage.DeleteDraft();
        }

        PruneGroupExpandedStates();
        RebuildTree(selectedEntryId, selectedGroupId);
        RefreshNavigationCollections();
        EnsureSelectedEntryInVisibleList();
        NotifySelectedEntryViewPropertiesChanged();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Get("Vm_UnsavedChangesDiscarded");
    }

    public void RefreshPasswordHistory()
    {
        PasswordHistoryItems.Clear();
        var entries = SelectedEntry?.PasswordHistory;
        if (entries is not null && entries.Count > 0)
        {
            foreach (var item in entries)
            {
                PasswordHistoryItems.Add(new PasswordHistoryItemViewModel(item));
            }
        }

        // With no history, the panel is collapsed through the field and then announced, so an
        // empty panel does not stay expanded for the next entry.
        if (!HasPasswordHistory)
        {
            _isPasswordHistoryExpanded = false;
            OnPropertyChanged(nameof(IsPasswordHistoryExpanded));
        }

        OnPropertyChanged(nameof(HasPasswordHistory));
        OnPropertyChanged(nameof(PasswordHistoryHeader));
        OnPropertyChanged(nameof(ShowPasswordHistoryPanel));
    }

    public void TogglePasswordHistoryExpanded()
    {
        if (!HasPasswordHistory)
        {
            return;
        }

        IsPasswordHistoryExpanded = !IsPasswordHistoryExpanded;
    }

    public void ToggleHistoryItemRevealed(PasswordHistoryItemViewModel item) => item.IsRevealed = !item.IsRevealed;

    public async Task RestorePasswordFromHistoryAsync(PasswordHistoryItemViewModel item)
    {
        if (_vaultData is null || SelectedEntry is null)
        {
            return;
        }

        // The history service returns false when the chosen password is already current. A restore
        // is not saved here; the next SaveVaultAsync records the replaced password in history.
        if (!_passwordHistory.RestorePassword(SelectedEntry, item.Entry))
        {
            StatusMessage = Strings.Get("Vm_PasswordAlreadyCurrent");
            return;
        }

        OnPropertyChanged(nameof(SelectedEntry));
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Get("Vm_PasswordRestoredFromHistory");
    }

    public async Task ClearPasswordHistoryAsync()
    {
        if (_vaultData is null || SelectedEntry is null || SelectedEntry.PasswordHistory.Count == 0)
        {
            return;
        }

        // Clearing history is pending until the next save.
        _passwordHistory.ClearHistory(SelectedEntry);
        RefreshPasswordHistory();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Get("Vm_PasswordHistoryCleared");
    }

    public async Task DeleteSelectedEntryAsync()
    {
        if (_vaultData is null || SelectedEntry is null)
        {
            return;
        }

        var entry = SelectedEntry;
        // The entry is removed from the vault and its tree node removed in place. The save that
        // follows writes the deletion to disk.
        _vaultData.Entries.Remove(entry);
        _isNewEntryBeingEdited = false;
        _entrySnapshotBeforeEdit = null;
        IsEditingEntry = false;
        SelectedTreeNode = null;

        var node = FindEntryNode(TreeNodes, entry.Id);
        if (node is not null)
        {
            RemoveNode(TreeNodes, node, null, out _);
        }

        RefreshFavorites();
        RefreshNavigationCollections();
        EnsureSelectedEntryInVisibleList();
        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Get("Vm_EntryDeleted");
        await SaveVaultAsync();
    }

    public void Lock()
    {
        // Read before the slot kind is reset below, since expanded states are captured only for a
        // primary session.
        var wasDuress = IsDuressSession;
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = null;
        _auditCts?.Cancel();
        _auditCts?.Dispose();
        _auditCts = null;
        // The breach cache and audit summary belong to the unlocked data, so they are dropped
        // before the key is zeroed.
        _breachCacheBySha1.Clear();
        _lastBreachCheckAt = null;
        AuditSummary = null;

        // The key array is zeroed in place. Any clone handed out earlier is the holder's to zero.
        if (_activeKey is not null)
        {
            CryptographicOperations.ZeroMemory(_activeKey);
            _activeKey = null;
        }

        _activeSalt = null;
        _activeKdfParams = null;
        _activeSlotKind = VaultSlotKind.Primary;
        _hasDuressSlot = false;
        _vaultData = null;
        if (_savedVaultHash is not null)
        {
            CryptographicOperations.ZeroMemory(_savedVaultHash);
            _savedVaultHash = null;
        }
        _savedVaultBaselineEnvelope = null;
        _savedPasswordsByEntryId.Clear();
        // Set through the field because the property has no setter, then announced by hand.
        _hasUnsavedChanges = false;
        OnPropertyChanged(nameof(HasUnsavedChanges));
        SelectedTreeNode = null;
        SelectedEntry = null;
        SelectedGroup = null;
        _activeNavFilter = VaultNavFilter.All;
        _activeCategoryId = null;
        _isNewEntryBeingEdited = false;
        _entrySnapshotBeforeEdit = null;
        IsEditingEntry = false;
        WasDraftRestored = false;
        IsPasswordRevealedInView = false;
        if (!wasDuress)
        {
            // Captured before TreeNodes is cleared, since afterwards there is nothing left to
            // read; a duress session's tree is not captured.
            CaptureExpandedStates(TreeNodes, _groupExpandedStates);
        }
        // Clearing a non-empty query runs RebuildTree with _vaultData already null, which clears
        // the tree and group options and returns early.
        SearchQuery = string.Empty;
        FavoriteEntries.Clear();
        TreeNodes.Clear();
        CategoryItems.Clear();
        VisibleEntries.Clear();
        MultiSelection.Exit();
        GroupOptions.Clear();
        OnPropertyChanged(nameof(HasFavorites));
        OnPropertyChanged(nameof(IsFavoritesEmpty));
        OnPropertyChanged(nameof(FavoritesCountText));
        OnPropertyChanged(nameof(ShowFavoritesSection));
        StatusMessage = string.Empty;
        ErrorMessage = string.Empty;
        IsUnlocked = false;
    }

    // --- Entry multi-selection (bulk actions in the entry list) ---

    public EntrySelectionViewModel MultiSelection { get; } = new();

    public void EnterMultiSelectMode(params Guid[] initialIds)
    {
        if (!IsUnlocked)
        {
            return;
        }

        // Entering bulk selection cancels any edit before the selection is set up.
        if (IsEditingEntry)
        {
            CancelEditEntry();
        }

        MultiSelection.Enter(initialIds);
        MultiSelection.SyncVisibleItems(VisibleEntries);
    }

    public void ExitMultiSelectMode()
    {
        if (!MultiSelection.IsMultiSelectMode)
        {
            return;
        }

        MultiSelection.Exit();
        MultiSelection.SyncVisibleItems(VisibleEntries);
    }

    public void ToggleMultiSelectEntry(Guid entryId)
    {
        if (!MultiSelection.IsMultiSelectMode)
        {
            return;
        }

        // Each change is followed by SyncVisibleItems so the list rows show the new checked state.
        MultiSelection.Toggle(entryId);
        MultiSelection.SyncVisibleItems(VisibleEntries);
    }

    public void ToggleSelectAllVisibleEntries()
    {
        if (!MultiSelection.IsMultiSelectMode)
        {
            return;
        }

        MultiSelection.ToggleAllVisible(VisibleEntries);
    }

    public void ClearMultiSelection()
    {
        if (!MultiSelection.IsMultiSelectMode)
        {
            return;
        }

        MultiSelection.Clear();
        MultiSelection.SyncVisibleItems(VisibleEntries);
    }

    public int EntryCount => _vaultData?.Entries.Count ?? 0;

    public IReadOnlyList<VaultEntry> GetAllEntries() =>
        _vaultData?.Entries.ToList() ?? new List<VaultEntry>();

    public ScopedVaultExport ResolveExportScope(VaultExportScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // Throws while locked instead of returning an empty scope.
        if (_vaultData is null)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultLocked"));
        }

        return _exportService.BuildScopedVault(_vaultData, scope);
    }

    public Task<int> ExportVaultAsync(string filePath, string? customPassword = null) =>
        ExportVaultAsync(VaultExportScope.All(), filePath, customPassword);

    /// <summary>
    /// Encrypts the vault (or a scoped subset) and writes the export envelope.
    /// With no custom password the vault content is re-encrypted with the session
    /// key; otherwise it uses a separate password independent of the session.
    /// </summary>
    public async Task<int> ExportVaultAsync(VaultExportScope scope, string filePath, string? customPassword = null)
    {
        ArgumentNullException.ThrowIfNull(scope);

        if (_vaultData is null || _activeKey is null || _activeSalt is null)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultLocked"));
        }

        var scoped = _exportService.BuildScopedVault(_vaultData, scope);
        // An empty scope raises an error unless it is the All scope, so an empty vault can still
        // be exported whole.
        if (scoped.EntryCount == 0 && scope.Kind != VaultExportScopeKind.All)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultEmptyNoExport"));
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Clones are taken on the UI thread; the worker zeroes the key clone when it finishes.
            // With no custom password the export uses the session key and salt, otherwise the
            // export service works from the password and the session's KDF parameters.
            var activeKey = (byte[])_activeKey.Clone();
            var activeSalt = (byte[])_activeSalt.Clone();
            var activeKdf = _activeKdfParams;
            var sessionToken = _sessionCts?.Token ?? CancellationToken.None;
            var export = await Task.Run(() =>
            {
                try
                {
                    sessionToken.ThrowIfCancellationRequested();
                    return string.IsNullOrWhiteSpace(customPassword)
                        ? _exportService.EncryptForExport(
                            scoped.Vault,
                            activeKey,
                            activeSalt,
                            activeKdf)
                        : _exportService.EncryptForExportWithPassword(
                            scoped.Vault,
                            customPassword,
                            activeKdf);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(activeKey);
                }
            }, sessionToken);

            // Checked again after encryption so a Lock during the worker run stops before the file
            // is written.
            sessionToken.ThrowIfCancellationRequested();
            await _exportService.SaveExportAsync(export, filePath, sessionToken);
            StatusMessage = Strings.Format("Vm_ExportedEntriesFormat", scoped.EntryCount);
            return scoped.EntryCount;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Task<EncryptedVaultEnvelope> LoadImportEnvelopeAsync(string filePath) =>
        _exportService.LoadExportAsync(filePath);

    /// <summary>Builds the encrypted QR payload for the selected entry.</summary>
    public async Task<string> BuildSelectedEntryQrPayloadAsync(
        string? customPassword = null,
        QrExportMode mode = default)
    {
        if (_vaultData is null || SelectedEntry is null || _activeKey is null || _activeSalt is null)
        {
            throw new InvalidOperationException(Strings.Get("Vm_SelectEntryUnlocked"));
        }

        var entry = SelectedEntry;
        // The group's name is taken from the top-level groups and handed to the QR service; a
        // missing group gives null.
        var groupName = entry.GroupId is { } gid
            ? _vaultData.Groups.FirstOrDefault(g => g.Id == gid)?.Name
            : null;

        var activeKey = (byte[])_activeKey.Clone();
        var activeSalt = (byte[])_activeSalt.Clone();
        var activeKdf = _activeKdfParams;
        var sessionToken = _sessionCts?.Token ?? CancellationToken.None;

        return await Task.Run(() =>
        {
            try
            {
                sessionToken.ThrowIfCancellationRequested();
                // A blank custom password means the payload is encrypted with the session key;
                // otherwise it uses the given password.
                return string.IsNullOrWhiteSpace(customPassword)
                    ? _qrService.EncryptEntryToPayload(entry, activeKey, activeSalt, activeKdf, groupName, mode)
                    : _qrService.EncryptEntryToPayloadWithPassword(entry, customPassword, activeKdf, groupName, mode);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(activeKey);
            }
        }, sessionToken);
    }

    public Task<(int ExportedCount, IReadOnlyList<string> SkippedTitles)> ExportVaultQrPdfAsync(
        string filePath,
        string? customPassword = null,
        bool includePublicMetadata = true) =>
        ExportVaultQrPdfAsync(VaultExportScope.All(), filePath, customPassword, includePublicMetadata);

    /// <summary>
    /// Exports selected entries as a printable PDF catalog — one QR per entry, Talvino
    /// v2 format. Each entry is encrypted individually; entries that would exceed the
    /// QR payload size limit are listed in <c>SkippedTitles</c> instead of causing an error.
    /// </summary>
    public async Task<(int ExportedCount, IReadOnlyList<string> SkippedTitles)> ExportVaultQrPdfAsync(
        VaultExportScope scope,
        string filePath,
        string? customPassword = null,
        bool includePublicMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(scope);

        if (_vaultData is null || _activeKey is null || _activeSalt is null)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultLocked"));
        }

        var scoped = _exportService.BuildScopedVault(_vaultData, scope);
        var entries = scoped.Vault.Entries;
        if (entries.Count == 0)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultEmptyNoExport"));
        }

        // Group names come from the full vault rather than the scoped copy, so entries keep their
        // group label in the catalog.
        var groupMap = _vaultData.Groups.ToDictionary(g => g.Id, g => g.Name);
        var activeKeyCopy = (byte[])_activeKey.Clone();
        var activeSaltCopy = (byte[])_activeSalt.Clone();
        var activeKdf = _activeKdfParams;
        var sessionToken = _sessionCts?.Token ?? CancellationToken.None;

        return await Task.Run(() =>
        {
            byte[] encKey;
            byte[] encSalt;
            // With a custom password, the session key copy is zeroed at once and a key is derived
            // from a fresh salt with the session's KDF parameters. Otherwise the copies themselves
            // are used, and the finally block zeroes whichever key was used.
            if (!string.IsNullOrWhiteSpace(customPassword))
            {
                CryptographicOperations.ZeroMemory(activeKeyCopy);
                encSalt = _crypto.GenerateSalt();
                encKey = _crypto.DeriveKey(customPassword, encSalt, activeKdf);
            }
            else
            {
                encKey = activeKeyCopy;
                encSalt = activeSaltCopy;
            }

            try
            {
                var pdfEntries = new List<QrPdfEntryItem>(entries.Count);
                var skipped = new List<string>();

                foreach (var entry in entries)
                {
                    sessionToken.ThrowIfCancellationRequested();

                    var groupName = entry.GroupId is { } gid && groupMap.TryGetValue(gid, out var gn)
                        ? gn
                        : null;

                    // Each entry is encrypted on its own. An InvalidOperationException from the QR
                    // service skips that entry and records its title, or the untitled label,
                    // instead of failing the export.
                    try
                    {
                        var payload = _qrService.EncryptEntryToPayload(
                            entry, encKey, encSalt, activeKdf, groupName, QrExportMode.Wallet);
                        pdfEntries.Add(new QrPdfEntryItem(payload, entry.Title, entry.Username, groupName));
                    }
                    catch (InvalidOperationException)
                    {
                        skipped.Add(string.IsNullOrWhiteSpace(entry.Title)
                            ? Strings.Get("Common_Untitled") : entry.Title);
                    }
                }

                // If every entry was skipped, no file is created.
                if (pdfEntries.Count == 0)
                {
                    throw new InvalidOperationException(Strings.Get("Vm_NoEntryFitInSingleQr"));
                }

                sessionToken.ThrowIfCancellationRequested();
                // FileMode.Create replaces any existing file at the path.
                using var stream = new FileStream(
                    filePath, FileMode.Create, FileAccess.Write,
                    FileShare.None, bufferSize: 65536);
                _qrService.GenerateVaultQrPdf(pdfEntries, stream, includePublicMetadata: includePublicMetadata);

                return (pdfEntries.Count, (IReadOnlyList<string>)skipped);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(encKey);
            }
        }, sessionToken);
    }

    public byte[] GenerateQrPng(string payload) => _qrService.GenerateQrPng(payload);

    public byte[] GenerateEntryPdf(string payload, string title, string? username = null) =>
        _qrService.GenerateEntryPdf(payload, title, username);

    public IReadOnlyList<EncryptedVaultEnvelope> DecodeQrEnvelopesFromImage(byte[] imageBytes) =>
        _qrService.DecodeEnvelopesFromImage(imageBytes);

    public bool TryDecryptImportWithActiveKey(EncryptedVaultEnvelope envelope, out VaultData? importedVault)
    {
        importedVault = null;
        // Returns false while locked; otherwise the export service decides whether the session key
        // opens the envelope.
        if (_activeKey is null)
        {
            return false;
        }

        return _exportService.TryDecryptExport(envelope, _activeKey, out importedVault);
    }

    public Task<VaultData?> TryDecryptImportWithPasswordAsync(EncryptedVaultEnvelope envelope, string password)
    {
        // Key derivation runs on a worker thread; a wrong password gives null instead of an
        // exception.
        return Task.Run(() =>
        {
            if (!_exportService.TryDecryptExportWithPassword(envelope, password, out var vault))
            {
                return null;
            }

            return vault;
        });
    }

    public Task<CsvInspectionResult> InspectCsvFileAsync(string filePath, CancellationToken cancellationToken = default)
        => _csvImportService.InspectCsvFileAsync(filePath, cancellationToken);

    public VaultData BuildVaultFromCsv(CsvInspectionResult inspection, CsvColumnMapping mapping)
        => _csvImportService.BuildVaultData(inspection, mapping);

    public string GetCsvFormatDisplayName(CsvSourceFormat format) => _csvImportService.GetFormatDisplayName(format);

    public ImportAnalysis AnalyzeImport(VaultData incomingVault, bool matchByContentWhenIdMissing = false)
    {
        if (_vaultData is null)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultLocked"));
        }

        // Compares against the live vault, including unsaved edits.
        return _exportService.AnalyzeImport(_vaultData, incomingVault, matchByContentWhenIdMissing);
    }

    public async Task<ImportApplyResult> ApplyImportAsync(ImportAnalysis analysis, ImportConflictResolution resolution)
    {
        if (_vaultData is null)
        {
            throw new InvalidOperationException(Strings.Get("Vm_VaultLocked"));
        }

        // Unlicensed use passes the shareware limit so the import service can skip entries beyond
        // it; licensed use passes null for no limit.
        var entryLimit = _licenseStatus.IsLicensed ? (int?)null : MinMasterPasswordLength;
        var result = _exportService.ApplyImport(_vaultData, analysis, resolution, entryLimit);
        // The import can overwrite the selected entry in place, so its TOTP and history views are
        // refreshed.
        if (SelectedEntry is not null)
        {
            OnPropertyChanged(nameof(SelectedEntry));
            RefreshTotp();
            RefreshPasswordHistory();
        }

        RebuildTree(SelectedEntry?.Id, SelectedGroup?.Id);
        RefreshNavigationCollections();
        UpdateHasUnsavedChanges();
        await SaveVaultAsync();
        // The summary includes the limit-skipped count only when the shareware limit dropped
        // entries.
        StatusMessage = result.LimitSkippedCount > 0
            ? Strings.Format(
                "Vm_ImportSummaryWithLimitFormat",
                result.AddedCount,
                result.OverwrittenCount,
                result.DuplicatedCount,
                result.SkippedCount,
                result.LimitSkippedCount,
                MinMasterPasswordLength)
            : Strings.Format(
                "Vm_ImportSummaryFormat",
                result.AddedCount,
                result.OverwrittenCount,
                result.DuplicatedCount,
                result.SkippedCount);
        return result;
    }

    private void RebuildTree(Guid? selectEntryId = null, Guid? selectGroupId = null, Guid? expandGroupId = null)
    {
        // Existing node states are captured first, so a rebuild keeps what the user expanded or
        // collapsed.
        CaptureExpandedStates(TreeNodes, _groupExpandedStates);

        // Example: asking to expand a group stored as collapsed, or not stored at all, records it
        // as expanded and raises the change event; an already expanded group raises nothing.
        if (expandGroupId is { } expandId
            && (!_groupExpandedStates.TryGetValue(expandId, out var wasExpanded) || !wasExpanded))
        {
            _groupExpandedStates[expandId] = true;
            GroupExpandedStatesChanged?.Invoke(this, EventArgs.Empty);
        }

        TreeNodes.Clear();
        GroupOptions.Clear();

        if (_vaultData is null)
        {
            return;
        }

        RefreshGroupOptions();

        var query = SearchQuery.Trim();
        // With a query, the tree is a flat list of matching entries with no group nodes. Without
        // one, groups come in sort order followed by ungrouped entries in sort order.
        if (!string.IsNullOrEmpty(query))
        {
            foreach (var entry in _vaultData.Entries)
            {
                if (MatchesQuery(entry, query))
                {
                    TreeNodes.Add(new VaultTreeNodeViewModel(entry));
                }
            }
        }
        else
        {
            var entriesByGroup = _vaultData.Entries
                .Where(e => e.GroupId.HasValue)
                .GroupBy(e => e.GroupId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var group in _vaultData.Groups.OrderBy(g => g.SortIndex))
            {
                TreeNodes.Add(BuildGroupNode(group, entriesByGroup, _groupExpandedStates));
            }

            foreach (var entry in _vaultData.Entries.Where(e => e.GroupId is null).OrderBy(e => e.SortIndex))
            {
                TreeNodes.Add(new VaultTreeNodeViewModel(entry));
            }
        }

        // An entry id wins over a group id. Groups are reselected only without a query, since the
        // search layout has no group nodes.
        if (selectEntryId is not null)
        {
            SelectedTreeNode = FindEntryNode(TreeNodes, selectEntryId.Value);
        }
        else if (selectGroupId is not null && string.IsNullOrEmpty(query))
        {
            SelectedTreeNode = FindGroupNode(TreeNodes, selectGroupId.Value);
        }

        RefreshFavorites();
    }

    public void RefreshFavorites()
    {
        // Updated in place rather than cleared, so existing nodes keep their state. Example: shown
        // [A, B, C] with favorites now [C, A] removes B, then at index 0 moves C from 1 to 0, then
        // finds A at 1 and only refreshes its labels.
        var previousCount = FavoriteEntries.Count;

        // Order: explicit favorite index first, entries without one last, then entry sort index,
        // then title ignoring case.
        var favorites = _vaultData is null
            ? new List<VaultEntry>()
            : _vaultData.Entries
                .Where(e => e.IsFavorite)
                .OrderBy(e => e.FavoriteSortIndex ?? int.MaxValue)
                .ThenBy(e => e.SortIndex)
                .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

        // Matched by object, so a node still holding an entry object that was replaced is dropped.
        var favoriteSet = favorites.ToHashSet();
        for (var i = FavoriteEntries.Count - 1; i >= 0; i--)
        {
            if (FavoriteEntries[i].Entry is not { } entry || !favoriteSet.Contains(entry))
            {
                FavoriteEntries.RemoveAt(i);
            }
        }

        for (var i = 0; i < favorites.Count; i++)
        {
            var entry = favorites[i];
            var existingIndex = -1;
            // The search starts at i, because positions before i already hold the correct entries.
            for (var j = i; j < FavoriteEntries.Count; j++)
            {
                if (FavoriteEntries[j].Entry?.Id == entry.Id)
                {
                    existingIndex = j;
                    break;
                }
            }

            if (existingIndex == i)
            {
                SyncNodeMetadata(FavoriteEntries[i], entry);
            }
            else if (existingIndex > i)
            {
                FavoriteEntries.Move(existingIndex, i);
                SyncNodeMetadata(FavoriteEntries[i], entry);
            }
            else
            {
                FavoriteEntries.Insert(i, new VaultTreeNodeViewModel(entry));
            }
        }

        // Count-based properties are raised only when the count changed; reordering alone does not
        // affect them.
        if (FavoriteEntries.Count != previousCount)
        {
            OnPropertyChanged(nameof(HasFavorites));
            OnPropertyChanged(nameof(IsFavoritesEmpty));
            OnPropertyChanged(nameof(FavoritesCountText));
        }

        OnPropertyChanged(nameof(ShowFavoritesSection));
    }

    private static void SyncNodeMetadata(VaultTreeNodeViewModel node, VaultEntry entry)
    {
        // Each property is compared before assigning, so unchanged values are left untouched.
        var label = string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_Unnamed") : entry.Title;
        if (node.Label != label)
        {
            node.Label = label;
        }

        if (node.Subtitle != entry.Username)
        {
            node.Subtitle = entry.Username;
        }

        if (node.IconName != entry.IconName)
        {
            node.IconName = entry.IconName;
        }

        if (node.IconColor != entry.IconColor)
        {
            node.IconColor = entry.IconColor;
        }
    }

    public void SetEntryFavorite(Guid entryId, bool isFavorite)
    {
        if (_vaultData is null)
        {
            return;
        }

        var entry = _vaultData.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry is null || entry.IsFavorite == isFavorite)
        {
            return;
        }

        var title = string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_Unnamed") : entry.Title;

        if (isFavorite)
        {
            // The new favorite goes to the end. Example: other favorites with indexes 0 and 2 give
            // 3; with no indexed favorite the default -1 gives 0.
            var maxIndex = _vaultData.Entries
                .Where(e => e.IsFavorite && e.Id != entry.Id && e.FavoriteSortIndex.HasValue)
                .Select(e => e.FavoriteSortIndex!.Value)
                .DefaultIfEmpty(-1)
                .Max();
            entry.IsFavorite = true;
            entry.FavoriteSortIndex = maxIndex + 1;
            StatusMessage = Strings.Format("Vm_AddedToFavoritesFormat", title);
        }
        else
        {
            entry.IsFavorite = false;
            entry.FavoriteSortIndex = null;
            StatusMessage = Strings.Format("Vm_RemovedFromFavoritesFormat", title);
        }

        entry.UpdatedAt = DateTimeOffset.UtcNow;
        RefreshFavorites();
        RefreshNavigationCollections();
        if (SelectedEntry?.Id == entry.Id)
        {
            OnPropertyChanged(nameof(SelectedEntryIsFavorite));
            OnPropertyChanged(nameof(SelectedEntryFavoriteGlyph));
            OnPropertyChanged(nameof(SelectedEntryFavoriteTooltip));
        }

        UpdateHasUnsavedChanges();
        // A favorite toggle is written at once without waiting for Save. Only layout fields go
        // into the file, so other pending edits stay unsaved.
        _ = PersistLayoutOnlyAsync();
    }

    public void ToggleSelectedEntryFavorite()
    {
        if (SelectedEntry is not { } entry)
        {
            return;
        }

        SetEntryFavorite(entry.Id, !entry.IsFavorite);
    }

    public void ApplyFavoritesOrder()
    {
        if (_vaultData is null)
        {
            return;
        }

        // Takes the order from the collection as the UI left it, for example after a drag, and
        // numbers the favorites 0, 1, 2 and so on.
        for (var i = 0; i < FavoriteEntries.Count; i++)
        {
            if (FavoriteEntries[i].Entry is { } entry)
            {
                entry.FavoriteSortIndex = i;
            }
        }

        UpdateHasUnsavedChanges();
        StatusMessage = Strings.Get("Vm_FavoritesReordered");
        _ = PersistLayoutOnlyAsync();

    }

    public void SelectFavoriteEntry(VaultEntry entry)
    {
        // Selects through the tree when the entry has a node there; otherwise, for example when a
        // search hides it, the entry and its group are set directly.
        var node = FindEntryNode(TreeNodes, entry.Id);
        if (node is not null)
        {
            SelectedTreeNode = node;
            return;
        }

        SelectedEntry = entry;
        SelectedGroup = entry.GroupId is { } gid
            ? (_vaultData is null ? null : _tree.FindGroupById(_vaultData.Groups, gid))
            : null;
    }

    private static void CaptureExpandedStates(
        IEnumerable<VaultTreeNodeViewModel> nodes,
        Dictionary<Guid, bool> states)
    {
        // Recurses only through group nodes, since entry nodes carry no expanded state.
        foreach (var node in nodes)
        {
            if (node.Group is not null)
            {
                states[node.Group.Id] = node.IsExpanded;
                CaptureExpandedStates(node.Children, states);
            }
        }
    }

    private VaultTreeNodeViewModel BuildGroupNode(
        VaultGroup group,
        Dictionary<Guid, List<VaultEntry>> entriesByGroup,
        Dictionary<Guid, bool> expandedStates)
    {
        // A group with no stored state starts expanded. Only nodes built here are subscribed, so
        // their expand and collapse clicks update the state map.
        var node = new VaultTreeNodeViewModel(group)
        {
            IsExpanded = expandedStates.TryGetValue(group.Id, out var expanded) ? expanded : true
        };
        node.PropertyChanged += TreeNode_PropertyChanged;

        foreach (var child in group.Children.OrderBy(g => g.SortIndex))
        {
            node.Children.Add(BuildGroupNode(child, entriesByGroup, expandedStates));
        }

        if (entriesByGroup.TryGetValue(group.Id, out var entries))
        {
            foreach (var entry in entries.OrderBy(e => e.SortIndex))
            {
                node.Children.Add(new VaultTreeNodeViewModel(entry));
            }
        }

        return node;
    }

    private void TreeNode_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VaultTreeNodeViewModel.IsExpanded))
        {
            return;
        }

        if (sender is not VaultTreeNodeViewModel { Group: { } group } node)
        {
            return;
        }

        // Returns early when the state map already holds this value, so restoring states during a
        // rebuild does not raise the change event.
        if (_groupExpandedStates.TryGetValue(group.Id, out var known) && known == node.IsExpanded)
        {
            return;
        }

        _groupExpandedStates[group.Id] = node.IsExpanded;
        GroupExpandedStatesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void PruneGroupExpandedStates()
    {
        if (_vaultData is null || _groupExpandedStates.Count == 0)
        {
            return;
        }

        // Collects ids at every depth of the group hierarchy, so nested groups keep their states.
        // The event is raised only when something was removed.
        var validGroupIds = new HashSet<Guid>();
        CollectGroupIds(_vaultData.Groups, validGroupIds);

        var removedStale = false;
        foreach (var staleId in _groupExpandedStates.Keys.Where(id => !validGroupIds.Contains(id)).ToList())
        {
            _groupExpandedStates.Remove(staleId);
            removedStale = true;
        }

        if (removedStale)
        {
            GroupExpandedStatesChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void CollectGroupIds(IEnumerable<VaultGroup> groups, HashSet<Guid> ids)
    {
        foreach (var group in groups)
        {
            ids.Add(group.Id);
            CollectGroupIds(group.Children, ids);
        }
    }

    private static bool MatchesQuery(VaultEntry entry, string query)
    {
        // An empty query matches every entry.
        if (string.IsNullOrEmpty(query))
        {
            return true;
        }

        // Searches title, username, URL, notes, icon name and custom field names with ordinal
        // ignore-case comparison. Values of hidden custom fields are not searched, so a query
        // cannot reveal them.
        return entry.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
               || entry.Username.Contains(query, StringComparison.OrdinalIgnoreCase)
               || entry.Url.Contains(query, StringComparison.OrdinalIgnoreCase)
               || entry.Notes.Contains(query, StringComparison.OrdinalIgnoreCase)
               || (entry.IconName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
               || entry.CustomFields.Any(f => f.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                              || (!f.IsHidden && f.Value.Contains(query, StringComparison.OrdinalIgnoreCase)));
    }

    private static VaultTreeNodeViewModel? FindEntryNode(IEnumerable<VaultTreeNodeViewModel> nodes, Guid entryId)
    {
        // Depth-first search that returns the first node for the id; entries appear at most once
        // in a tree built by RebuildTree.
        foreach (var node in nodes)
        {
            if (node.Entry?.Id == entryId)
            {
                return node;
            }

            var child = FindEntryNode(node.Children, entryId);
            if (child is not null)
            {
                return child;
            }
        }

        return null;
    }

    private static VaultTreeNodeViewModel? FindGroupNode(IEnumerable<VaultTreeNodeViewModel> nodes, Guid groupId)
    {
        foreach (var node in nodes)
        {
            if (node.Group?.Id == groupId)
            {
                return node;
            }

            var child = FindGroupNode(node.Children, groupId);
            if (child is not null)
            {
                return child;
            }
        }

        return null;
    }

    public void RevertTreeFromVault()
    {
        // Drops any unsaved drag arrangement by rebuilding the tree from the vault data, keeping
        // the current selection.
        RebuildTree(SelectedEntry?.Id, SelectedGroup?.Id);
    }

    public async Task ApplyTreeDragDropAsync()
    {
        // Disabled during search, because the flat search list does not reflect the group
        // structure.
        if (_vaultData is null || !string.IsNullOrWhiteSpace(SearchQuery))
        {
            return;
        }

        // Entries dropped onto another entry are lifted out first, then the vault's group list is
        // rebuilt from the node order, and the entries get new GroupId and SortIndex values.
        LiftChildrenFromEntriesInPlace(TreeNodes);

        var newGroups = new List<VaultGroup>();
        SyncNodesToVaultRecursive(TreeNodes, parentGroupId: null, targetGroups: newGroups);

        _vaultData.Groups.Clear();
        _vaultData.Groups.AddRange(newGroups);

        // The selected entry may have moved, so its group is looked up again.
        if (SelectedEntry is not null)
        {
            SelectedGroup = SelectedEntry.GroupId is { } gid
                ? _tree.FindGroupById(_vaultData.Groups, gid)
                : null;
            OnPropertyChanged(nameof(SelectedEntry));
        }

        RefreshGroupOptions();
        UpdateHasUnsavedChanges();
        await PersistLayoutOnlyAsync();
        StatusMessage = Strings.Get("Vm_TreeOrderSaved");
    }

    private static void LiftChildrenFromEntriesInPlace(ObservableCollection<VaultTreeNodeViewModel> nodes)
    {
        // Example: an entry A holding children B and C becomes the siblings A, B, C at the same
        // level. Children are lifted depth first, so B's own children are already flat when B is
        // inserted.
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            if (node.Children.Count == 0)
            {
                continue;
            }

            if (node.IsGroup)
            {
                LiftChildrenFromEntriesInPlace(node.Children);
                continue;
            }

            if (!node.IsEntry)
            {
                continue;
            }

            LiftChildrenFromEntriesInPlace(node.Children);
            var lifted = node.Children.ToList();
            node.Children.Clear();
            for (var j = 0; j < lifted.Count; j++)
            {
                nodes.Insert(i + 1 + j, lifted[j]);
            }
        }
    }

    private async Task PersistLayoutOnlyAsync()
    {
        // Writes only ordering, favorite and grouping fields, applied to the last saved copy;
        // other pending edits stay unsaved.
        if (_vaultData is null || _activeKey is null || _activeSalt is null || _savedVaultBaselineEnvelope is null)
        {
            return;
        }

        await _layoutSaveLock.WaitAsync();
        try
        {
            // Checked again after waiting, since a Lock or a save may have changed these fields
            // while another run held the lock.
            if (_vaultData is null || _activeKey is null || _activeSalt is null || _savedVaultBaselineEnvelope is null)
            {
                return;
            }

            // The write starts from the saved copy, not the live vault, so unsaved content edits
            // are not included.
            var snapshot = _crypto.DecryptVault(_savedVaultBaselineEnvelope, _activeKey);
            var savedGroupsById = new Dictionary<Guid, VaultGroup>();
            CollectGroupsById(snapshot.Groups, savedGroupsById);
            var liveGroupsById = new Dictionary<Guid, VaultGroup>();
            CollectGroupsById(_vaultData.Groups, liveGroupsById);

            // When the live and saved vaults hold the same set of group ids, the live hierarchy is
            // adopted while each group keeps its saved name and icon; otherwise only the sort
            // indexes of groups in both are copied.
            if (savedGroupsById.Count == liveGroupsById.Count
                && liveGroupsById.Keys.All(savedGroupsById.ContainsKey))
            {
                snapshot.Groups.Clear();
                snapshot.Groups.AddRange(CloneGroupHierarchyWithSavedMetadata(_vaultData.Groups, savedGroupsById));
            }
            else
            {
                foreach (var (id, savedGroup) in savedGroupsById)
                {
                    if (liveGroupsById.TryGetValue(id, out var liveGroup))
                    {
                        savedGroup.SortIndex = liveGroup.SortIndex;
                    }
                }
            }

            var liveEntriesById = _vaultData.Entries.ToDictionary(e => e.Id);
            foreach (var savedEntry in snapshot.Entries)
            {
                // Only entries that exist in both vaults are updated; entries added or deleted
                // since the last save keep their saved state in the file.
                if (liveEntriesById.TryGetValue(savedEntry.Id, out var liveEntry))
                {
                    savedEntry.SortIndex = liveEntry.SortIndex;
                    savedEntry.IsFavorite = liveEntry.IsFavorite;
                    savedEntry.FavoriteSortIndex = liveEntry.FavoriteSortIndex;
                    savedEntry.UpdatedAt = liveEntry.UpdatedAt;
                    // The new group is taken only when the entry goes to the root or to a group
                    // that exists in the saved copy. Example: an entry moved into a group created
                    // after the last save keeps its saved group in the file.
                    if (liveEntry.GroupId is not { } parentGroupId || savedGroupsById.ContainsKey(parentGroupId))
                    {
                        savedEntry.GroupId = liveEntry.GroupId;
                    }
                }
            }

            EncryptedVaultEnvelope envelope;
            if (_storage.VaultExists())
            {
                var existingEnvelope = await _storage.LoadEnvelopeAsync();
                envelope = existingEnvelope.SecondarySlot is not null
                    ? _crypto.UpdateEnvelopeSlot(
                        existingEnvelope,
                        snapshot,
                        _activeKey,
                        _activeSalt,
                        _activeKdfParams,
                        _activeSlotKind)
                    : _crypto.EncryptVault(
                        snapshot,
                        _activeKey,
                        _activeSalt,
                        _activeKdfParams,
                        _crypto.CreateDummySecondarySlot(_activeKdfParams));
            }
            else
            {
                envelope = _crypto.EncryptVault(
                    snapshot,
                    _activeKey,
                    _activeSalt,
                    _activeKdfParams,
                    _crypto.CreateDummySecondarySlot(_activeKdfParams));
            }

            // The baseline becomes the written snapshot, so live changes it does not contain still
            // show as unsaved. The draft is deleted only when nothing else is pending.
            await _storage.SaveEnvelopeAsync(envelope, createBackup: true);
            CaptureSavedBaseline(snapshot);
            if (!HasUnsavedChanges && !IsDuressSession)
            {
                _storage.DeleteDraft();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format("Vm_VaultLayoutSaveFailedFormat", ex.Message);
        }
        finally
        {
            _layoutSaveLock.Release();
        }
    }

    private static void CollectGroupsById(IEnumerable<VaultGroup> groups, Dictionary<Guid, VaultGroup> map)
    {
        foreach (var group in groups)
        {
            map[group.Id] = group;
            if (group.Children.Count > 0)
            {
                CollectGroupsById(group.Children, map);
            }
        }
    }

    private static List<VaultGroup> CloneGroupHierarchyWithSavedMetadata(
        IEnumerable<VaultGroup> liveGroups,
        IReadOnlyDictionary<Guid, VaultGroup> savedGroupsById)
    {
        var result = new List<VaultGroup>();
        foreach (var liveGroup in liveGroups)
        {
            // Requires every live group id in the saved map, as the equal-set check before the
            // call guarantees; a missing id throws KeyNotFoundException. Saved group objects are
            // reused and rewired to the live parent-child structure.
            var savedGroup = savedGroupsById[liveGroup.Id];
            savedGroup.SortIndex = liveGroup.SortIndex;
            var clonedChildren = CloneGroupHierarchyWithSavedMetadata(liveGroup.Children, savedGroupsById);
            savedGroup.Children.Clear();
            savedGroup.Children.AddRange(clonedChildren);
            result.Add(savedGroup);
        }

        return result;
    }

    private static void SyncNodesToVaultRecursive(
        IEnumerable<VaultTreeNodeViewModel> nodes,
        Guid? parentGroupId,
        List<VaultGroup> targetGroups)
    {
        // Group indexes continue from the groups already in the target list, while entry indexes
        // restart at 0 for each level. Example: nodes [G1, E1, G2, E2] at the root give G1 0, G2
        // 1, E1 0 and E2 1.
        var groupIndex = targetGroups.Count;
        var entryIndex = 0;
        foreach (var node in nodes)
        {
            if (node.Group is { } group)
            {
                group.SortIndex = groupIndex++;
                var sortedChildren = new List<VaultGroup>();
                SyncNodesToVaultRecursive(node.Children, group.Id, sortedChildren);
                group.Children.Clear();
                group.Children.AddRange(sortedChildren);
                targetGroups.Add(group);
            }
            else if (node.Entry is { } entry)
            {
                // Children of an entry node are treated as siblings in the same group, and the
                // group index is resynced afterwards.
                entry.GroupId = parentGroupId;
                entry.SortIndex = entryIndex++;
                if (node.Children.Count > 0)
                {
                    SyncNodesToVaultRecursive(node.Children, parentGroupId, targetGroups);
                    groupIndex = targetGroups.Count;
                }
            }
        }
    }

    private void RefreshGroupOptions()
    {
        GroupOptions.Clear();
        if (_vaultData is null)
        {
            return;
        }

        // The tree service produces the flat list of group choices.
        var flat = _tree.FlattenGroups(_vaultData.Groups);
        foreach (var option in flat)
        {
            GroupOptions.Add(option);
        }
    }

    private void SyncSelectedEntryInTree()
    {
        if (SelectedEntry is null)
        {
            return;
        }

        var node = FindEntryNode(TreeNodes, SelectedEntry.Id);
        if (node is null)
        {
            return;
        }

        // Runs after a save to patch the node's labels in place.
        node.Label = string.IsNullOrWhiteSpace(SelectedEntry.Title)
            ? Strings.Get("Common_Unnamed")
            : SelectedEntry.Title;
        node.Subtitle = SelectedEntry.Username;
        node.IconName = SelectedEntry.IconName;
        node.IconColor = SelectedEntry.IconColor;

        // In search mode the tree is flat, so the node is not moved.
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            return;
        }

        var currentParentGroupId = FindParentGroupId(TreeNodes, node, null);
        if (currentParentGroupId != SelectedEntry.GroupId)
        {
            if (_vaultData is not null)
            {
                var siblingEntries = _vaultData.Entries
                    .Where(e => e.Id != SelectedEntry.Id && e.GroupId == SelectedEntry.GroupId)
                    .ToList();
                // An entry whose group changed goes to the end of its new group. Example: siblings
                // with sort indexes 0 and 4 give it 5.
                SelectedEntry.SortIndex = siblingEntries.Count == 0
                    ? 0
                    : siblingEntries.Max(e => e.SortIndex) + 1;
            }

            // The node moves to the new parent group, or to the root when that group has no node
            // or the entry has no group, and is then selected again.
            RemoveNode(TreeNodes, node, null, out _);

            if (SelectedEntry.GroupId is { } gid)
            {
                var parent = FindGroupNode(TreeNodes, gid);
                if (parent is not null)
                {
                    parent.IsExpanded = true;
                    parent.Children.Add(node);
                }
                else
                {
                    TreeNodes.Add(node);
                }
            }
            else
            {
                TreeNodes.Add(node);
            }

            SelectedTreeNode = node;
        }
    }

    private static void InsertGroupNode(ObservableCollection<VaultTreeNodeViewModel> collection, VaultTreeNodeViewModel groupNode)
    {
        // Example: tree [G1, G2, E1] inserts a new group at index 2, after the leading group nodes
        // and before the ungrouped entries.
        var insertIndex = 0;
        while (insertIndex < collection.Count && collection[insertIndex].IsGroup)
        {
            insertIndex++;
        }

        collection.Insert(insertIndex, groupNode);
    }

    private static Guid? FindParentGroupId(
        IEnumerable<VaultTreeNodeViewModel> nodes,
        VaultTreeNodeViewModel target,
        Guid? currentGroupId)
    {
        // Returns the id of the group whose children hold the target, or null for the root or when
        // the target is not found; it recurses only through group nodes.
        foreach (var node in nodes)
        {
            if (ReferenceEquals(node, target))
            {
                return currentGroupId;
            }

            if (node.Group is { } group)
            {
                var childResult = FindParentGroupId(node.Children, target, group.Id);
                if (childResult is not null || ContainsReference(node.Children, target))
                {
                    return childResult;
                }
            }
        }

        return null;
    }

    private static bool ContainsReference(IEnumerable<VaultTreeNodeViewModel> nodes, VaultTreeNodeViewModel target)
    {
        return nodes.Any(n => ReferenceEquals(n, target));
    }

    private static bool RemoveNode(
        ObservableCollection<VaultTreeNodeViewModel> collection,
        VaultTreeNodeViewModel target,
        Guid? currentGroupId,
        out Guid? parentGroupId)
    {
        // Tries the current level first, then recurses into group nodes only, and reports the
        // parent's group id through the out value.
        if (collection.Remove(target))
        {
            parentGroupId = currentGroupId;
            return true;
        }

        foreach (var node in collection)
        {
            if (node.Group is { } group && RemoveNode(node.Children, target, group.Id, out parentGroupId))
            {
                return true;
            }
        }

        parentGroupId = null;
        return false;
    }

    public bool SelectGroupById(Guid groupId)
    {
        // Returns false when the group has no node, for example in the flat search layout.
        var node = FindGroupNode(TreeNodes, groupId);
        if (node is not null)
        {
            SelectedTreeNode = node;
            return true;
        }

        return false;
    }

    public async Task RunLocalAuditInBackgroundAsync()
    {
        // Started without being awaited after unlock and save. Cancellation is expected when a
        // newer audit starts; other errors are shown as a message instead of going unobserved.
        try
        {
            await RunLocalAuditNowAsync();
        }
        catch (OperationCanceledException)
        {
            // Canceled on lock/unlock; ignore.
        }
        catch (Exception ex)
        {
            ErrorMessage = Strings.Format("Vm_PasswordAuditErrorFormat", ex.Message);
        }
    }

    /// <summary>
    /// Runs the in-memory local audit and publishes <see cref="AuditSummary"/> on completion only.
    /// </summary>
    public async Task<PasswordAuditSummary?> RunLocalAuditNowAsync()
    {
        if (_vaultData is null || !IsUnlocked)
        {
            return null;
        }

        // A run already in progress is cancelled, so only the newest audit can publish.
        _auditCts?.Cancel();
        _auditCts?.Dispose();
        var auditCts = new CancellationTokenSource();
        _auditCts = auditCts;
        var token = auditCts.Token;

        // The snapshot and the cache copy are taken on the calling thread, so the worker never
        // reads the live vault while it is edited. Password reuse is checked within a 365-day
        // window.
        var snapshotEntries = CreateAuditSnapshot(_vaultData.Entries);
        var cachedBreaches = _breachCacheBySha1.Count > 0
            ? new Dictionary<string, int>(_breachCacheBySha1, StringComparer.Ordinal)
            : null;
        var breachCheckAt = _lastBreachCheckAt;

        var summary = await Task.Run(
            () => _auditService.RunLocalAudit(
                snapshotEntries,
                cachedBreaches,
                reuseWindowDays: PasswordAuditService.OldAfterDays,
                breachCheckedAt: breachCheckAt),
            token);

        // A result from an audit that was cancelled or finished after Lock is discarded instead of
        // being published.
        if (token.IsCancellationRequested || !IsUnlocked)
        {
            return null;
        }

        AuditSummary = summary;
        return summary;
    }

    public async Task<PasswordAuditSummary?> RunBreachCheckAsync(
        IProgress<(int Checked, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (_vaultData is null || !IsUnlocked)
        {
            return null;
        }

        var snapshotEntries = CreateAuditSnapshot(_vaultData.Entries);
        // Passing a null client lets the audit service supply its own HTTP client. Progress and
        // cancellation come from the caller.
        var breaches = await _auditService.CheckBreachesAsync(
            snapshotEntries,
            httpClient: null,
            progress,
            cancellationToken);

        // A check that finishes after Lock or cancellation is discarded and does not fill the
        // cache.
        if (!IsUnlocked || cancellationToken.IsCancellationRequested)
        {
            return null;
        }

        // Counts are merged into the cache and replace older ones for the same hash; the local
        // audit then runs again so the summary includes them.
        foreach (var (hash, count) in breaches)
        {
            _breachCacheBySha1[hash] = count;
        }

        _lastBreachCheckAt = DateTimeOffset.UtcNow;
        return await RunLocalAuditNowAsync();
    }

    public void RefreshLocalizedState()
    {
        // Every computed text is raised again, and when unlocked the tree and lists are rebuilt,
        // so labels fetched from Strings appear in the new language.
        OnPropertyChanged(nameof(AuditButtonTooltip));
        OnPropertyChanged(nameof(PasswordHistoryHeader));
        OnPropertyChanged(nameof(SelectedEntryFavoriteTooltip));
        OnPropertyChanged(nameof(CurrentTemplateName));
        NotifySharewareStateChanged();
        if (IsUnlocked)
        {
            RebuildTree();
            RefreshGroupOptions();
            RefreshNavigationCollections();
            NotifySelectedEntryViewPropertiesChanged();
        }

        OnPropertyChanged(nameof(SortButtonTooltip));
        MultiSelection.RefreshLocalizedLabels();
    }

    public void SelectEntryById(Guid entryId)
    {
        if (_vaultData is null)
        {
            return;
        }

        // An entry outside the current view resets the filter to All and clears the query through
        // its field, so the entry becomes visible before it is selected.
        if (!VisibleEntries.Any(v => v.Id == entryId))
        {
            _activeNavFilter = VaultNavFilter.All;
            _activeCategoryId = null;
            if (!string.IsNullOrEmpty(SearchQuery))
            {
                _searchQuery = string.Empty;
                OnPropertyChanged(nameof(SearchQuery));
            }

            RefreshNavigationCollections();
        }

        SelectEntryFromList(entryId);
    }

    /// <summary>
    /// Works on any entry, not only the selected one, and leaves the detail state untouched.
    /// Returns false with empty outputs for a blank or rejected secret.
    /// </summary>
    public bool TryGetTotpCode(VaultEntry entry, out string code, out int remainingSeconds)
    {
        code = string.Empty;
        remainingSeconds = 0;
        if (string.IsNullOrWhiteSpace(entry.TotpSecret))
        {
            return false;
        }

        if (_totp.TryGenerateCode(entry.TotpSecret, DateTimeOffset.UtcNow, out var snapshot))
        {
            code = snapshot.Code;
            remainingSeconds = snapshot.RemainingSeconds;
            return true;
        }

        return false;
    }

    public string GeneratePasswordForBrowser(int length, bool upper, bool lower, bool digits, bool symbols)
    {
        // Example: a length of 4 becomes 8, 200 becomes 128, and 20 stays 20.
        var safeLength = Math.Clamp(length, 8, 128);
        return _generator.Generate(safeLength, upper, lower, digits, symbols);
    }

    /// <summary>
    /// Saves a captured browser login. Updates an existing entry when the id matches,
    /// otherwise adds a new entry at the vault root. Always re-encrypts the vault on success.
    /// </summary>
    public async Task<(bool Success, Guid EntryId, bool CreatedNew, string? Error)> SaveOrUpdateBrowserEntryAsync(
        Guid? entryId,
        string title,
        string url,
        string username,
        string password)
    {
        if (_vaultData is null || !IsUnlocked)
        {
            return (false, Guid.Empty, false, "Vault is locked.");
        }

        VaultEntry? target = null;
        // Matching tries the given id first, then the first entry whose URL host and username both
        // equal the captured ones, ignoring case.
        if (entryId is { } id)
        {
            target = _vaultData.Entries.FirstOrDefault(e => e.Id == id);
        }

        if (target is null && AutoTypeMatcherService.TryExtractHost(url, out var targetHost))
        {
            target = _vaultData.Entries.FirstOrDefault(e =>
                AutoTypeMatcherService.TryExtractHost(e.Url, out var entryHost)
                && entryHost.Equals(targetHost, StringComparison.OrdinalIgnoreCase)
                && e.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        }

        var createdNew = false;
        if (target is not null)
        {
            // The old password goes into history only when it differs and is not empty.
            // SaveVaultAsync then compares against the saved password, which still holds the old
            // value, and RecordPasswordChange does not record that same password twice.
            if (!string.Equals(target.Password, password, StringComparison.Ordinal) && !string.IsNullOrEmpty(target.Password))
            {
                _passwordHistory.RecordPasswordChange(target, target.Password);
            }

            // A blank title or username keeps the stored value, and a URL is only filled in when
            // the entry had none.
            if (!string.IsNullOrWhiteSpace(title))
            {
                target.Title = title.Trim();
            }

            if (!string.IsNullOrWhiteSpace(username))
            {
                target.Username = username.Trim();
            }

            target.Password = password;
            if (string.IsNullOrWhiteSpace(target.Url) && !string.IsNullOrWhiteSpace(url))
            {
                target.Url = url.Trim();
            }

            target.UpdatedAt = DateTimeOffset.UtcNow;
        }
        else
        {
            // The shareware gate applies only to new entries; updating a matched entry is allowed
            // at the limit.
            if (!CanAddEntry)
            {
                return (
                    false,
                    Guid.Empty,
                    false,
                    Strings.Format("Shareware_AddEntryBlockedFormat", MinMasterPasswordLength));
            }

            // New entries go to the root after the existing root entries; with no root entries
            // they get 0, and a blank title falls back to the URL.
            var sort = _vaultData.Entries.Where(e => !e.GroupId.HasValue).Select(e => (int?)e.SortIndex).Max();
            var nextSort = sort.HasValue ? sort.Value + 1 : 0;
            target = new VaultEntry
            {
                Title = string.IsNullOrWhiteSpace(title) ? url.Trim() : title.Trim(),
                Url = url.Trim(),
                Username = username.Trim(),
                Password = password,
                SortIndex = nextSort,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };
            _vaultData.Entries.Add(target);
            // A node is added directly at the root of the tree, and the save that follows writes
            // the entry.
            TreeNodes.Add(new VaultTreeNodeViewModel(target));
            createdNew = true;
        }

        RefreshNavigationCollections();
        await SaveVaultAsync();
        return (true, target.Id, createdNew, null);
    }

    public async Task<string?> GenerateEntryQrPngBase64Async(Guid entryId)
    {
        if (_vaultData is null || !IsUnlocked || _activeKey is null || _activeSalt is null)
        {
            return null;
        }

        var entry = _vaultData.Entries.FirstOrDefault(e => e.Id == entryId);
        if (entry is null)
        {
            return null;
        }

        var groupName = entry.GroupId is { } gid
            ? _vaultData.Groups.FirstOrDefault(g => g.Id == gid)?.Name
            : null;

        // A key clone is made on the UI thread and zeroed by the worker. The payload uses the
        // default export mode, and the PNG is drawn with 8 pixels per module and returned as
        // Base64.
        var activeKey = (byte[])_activeKey.Clone();
        var activeSalt = (byte[])_activeSalt.Clone();
        var activeKdf = _activeKdfParams;
        var sessionToken = _sessionCts?.Token ?? CancellationToken.None;

        return await Task.Run(() =>
        {
            try
            {
                sessionToken.ThrowIfCancellationRequested();
                var payload = _qrService.EncryptEntryToPayload(
                    entry, activeKey, activeSalt, activeKdf, groupName, default(QrExportMode));
                var png = _qrService.GenerateQrPng(payload, pixelsPerModule: 8);
                return Convert.ToBase64String(png);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(activeKey);
            }
        }, sessionToken);
    }

    /// <summary>Entry fields only — excludes notes, TOTP secrets, and custom field values from the audit worker.</summary>
    private static List<VaultEntry> CreateAuditSnapshot(IEnumerable<VaultEntry> entries) =>
        entries.Select(e => new VaultEntry
        {
            Id = e.Id,
            Title = e.Title,
            Username = e.Username,
            Password = e.Password,
            UpdatedAt = e.UpdatedAt
        }).ToList();
}
