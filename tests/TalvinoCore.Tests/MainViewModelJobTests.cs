/*
 * Drives MainViewModel through each vault job the way the app does: creating and unlocking,
 * categories, editing, discarding, master and duress passwords, PIN unlock, export and import, CSV
 * import, the audit, multi-select and the entry limit. Each test builds its vault with
 * CreateVaultAsync, which points XDG_DATA_HOME at the instance's temporary folder before the view
 * model is constructed. xUnit creates a new class instance for each test, so each test gets its
 * own folder. Many tests lock the vault and open it with a fresh MainViewModel, which shows the
 * change was written to disk rather than kept in memory.
 */
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.Tests;

/// <summary>
/// One test per vault job, through MainViewModel as the app drives it. Each test points the local
/// application data folder (XDG_DATA_HOME here) at its own temporary folder.
/// </summary>
// Tests that point XDG_DATA_HOME at their own folder run one at a time.
[Collection("Vault folder")]
public class MainViewModelJobTests
{
    /// <summary>
    /// Used both as the password and as its confirmation when a vault is created, and alone to
    /// unlock it later.
    /// </summary>
    private const string Master = "master password 1";
    /// <summary>
    /// Created once for each class instance, so tests never share vault files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("talvino-").FullName;

    private async Task<MainViewModel> CreateVaultAsync()
    {
        // The variable is process-wide, so the folder is set before the view model is built, and
        // the collection keeps other tests from changing it in between.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        var vm = new MainViewModel();
        // Passing a confirmation creates the vault; the error message becomes the assertion's
        // failure text.
        Assert.True(await vm.CreateOrUnlockAsync(Master, Master), vm.ErrorMessage);
        return vm;
    }

    /// <summary>
    /// Returns false when the view model refuses a new entry, which the shareware test checks;
    /// otherwise it fills in the new entry that AddNewEntryAsync made current and commits it.
    /// </summary>
    private static async Task<bool> AddEntryAsync(MainViewModel vm, string title, string password)
    {
        if (!await vm.AddNewEntryAsync())
        {
            return false;
        }

        vm.SelectedEntry!.Title = title;
        vm.SelectedEntry.Password = password;
        await vm.CommitEditEntryAsync();
        return true;
    }

    /// <summary>
    /// Titles are sorted so assertions do not depend on list order; for example Shop then Bank
    /// gives ["Bank", "Shop"].
    /// </summary>
    private static string[] Titles(MainViewModel vm) => vm.VisibleEntries.Select(e => e.Title).Order().ToArray();

    [Fact]
    public async Task Entries_added_in_a_group_are_found_after_lock_and_unlock()
    {
        var vm = await CreateVaultAsync();
        await vm.AddGroupAsync("Work");
        await AddEntryAsync(vm, "Mail", "Mail-pass-1!");
        await AddEntryAsync(vm, "Intranet", "Intranet-pass-2!");
        vm.Lock();

        // A new view model with only the password unlocks the existing vault, so the group and
        // entries must have come from disk.
        var reopened = new MainViewModel();
        Assert.True(await reopened.CreateOrUnlockAsync(Master));
        var group = Assert.Single(reopened.CategoryItems);
        Assert.Equal(2, group.EntryCount);
        // The lowercase query "intra" must match "Intranet", so the search is expected to ignore
        // case.
        reopened.SearchQuery = "intra";
        Assert.Equal(["Intranet"], Titles(reopened));
    }

    [Fact]
    public async Task Renaming_and_deleting_a_category_are_saved_and_shown_in_the_sidebar()
    {
        var vm = await CreateVaultAsync();
        await vm.AddGroupAsync("Work");
        await vm.AddGroupAsync("Home");
        var work = vm.CategoryItems.Single(c => c.Name == "Work");

        // The padded name is expected to be stored trimmed, as "Office".
        await vm.RenameCategoryAsync(work.Id, " Office ");
        await vm.DeleteCategoryAsync(vm.CategoryItems.Single(c => c.Name == "Home").Id);
        Assert.Equal(["Office"], vm.CategoryItems.Select(c => c.Name));
        // Renaming and deleting are expected to save at once and leave nothing unsaved.
        Assert.False(vm.HasUnsavedChanges);
        vm.Lock();

        var reopened = new MainViewModel();
        Assert.True(await reopened.CreateOrUnlockAsync(Master));
        Assert.Equal(["Office"], reopened.CategoryItems.Select(c => c.Name));
    }

    [Fact]
    public async Task Discarding_unsaved_changes_on_close_restores_the_saved_vault()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Mail", "Mail-pass-1!");
        vm.SelectedEntry!.Title = "Changed";
        // Setting the title directly bypasses CommitEditEntryAsync, so the vault is marked
        // modified by hand.
        vm.NotifyVaultModified();
        Assert.True(vm.HasUnsavedChanges);

        // Expected to go back to the last saved vault, where the title is still "Mail".
        vm.DiscardUnsavedChanges();

        Assert.False(vm.HasUnsavedChanges);
        Assert.Equal(["Mail"], Titles(vm));
    }

    [Fact]
    public async Task Cancelling_an_edit_restores_the_entry_in_the_tree_and_favorites()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Mail", "Mail-pass-1!");
        // The entry is made a favorite before editing, so it appears in both the tree and the
        // favorites list, and cancelling must restore the title in both.
        vm.SetEntryFavorite(vm.SelectedEntry!.Id, true);
        vm.BeginEditEntry();
        vm.SelectedEntry!.Title = "Changed";

        vm.CancelEditEntry();

        Assert.Equal("Mail", Assert.Single(vm.TreeNodes).Entry!.Title);
        Assert.Equal("Mail", Assert.Single(vm.FavoriteEntries).Entry!.Title);
    }

    [Fact]
    public async Task A_new_vault_is_created_only_with_a_matching_confirmation()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        var vm = new MainViewModel();

        // Without a confirmation and with no vault on disk, nothing is created.
        Assert.False(await vm.CreateOrUnlockAsync(Master));
        Assert.False(vm.VaultExists);
        Assert.True(await vm.CreateOrUnlockAsync(Master, Master));
        Assert.True(vm.VaultExists);
    }

    [Fact]
    public async Task A_wrong_master_password_is_refused()
    {
        var vm = await CreateVaultAsync();
        vm.Lock();

        Assert.False(await vm.CreateOrUnlockAsync("not the master password"));
        Assert.False(vm.IsUnlocked);
        // Compared with the localized string, so the test holds in any language.
        Assert.Equal(Strings.Get("Vm_InvalidMasterPasswordOrCorrupted"), vm.ErrorMessage);
    }

    [Fact]
    public async Task Changing_the_master_password_opens_the_vault_with_the_new_one_only()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Bank", "Bank-pass-1!");

        // Arguments are the current password, the new one and its confirmation.
        var (success, error) = await vm.ChangeMasterPasswordAsync(Master, "new master password", "new master password");
        Assert.True(success, error);
        vm.Lock();

        // After the change the old master password must be refused.
        Assert.False(await vm.CreateOrUnlockAsync(Master));
        Assert.True(await vm.CreateOrUnlockAsync("new master password"));
        Assert.Equal(["Bank"], Titles(vm));
    }

    [Fact]
    public async Task The_duress_password_opens_the_decoy_vault()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Bank", "Bank-pass-1!");
        // Starter entries are turned off; the test checks only that the real entry is absent from
        // the decoy vault.
        var (success, error) = await vm.SetDuressPasswordAsync(Master, "duress password", "duress password", useStarterEntries: false);
        Assert.True(success, error);
        vm.Lock();

        Assert.True(await vm.CreateOrUnlockAsync("duress password"));
        Assert.True(vm.IsDuressSession);
        Assert.DoesNotContain("Bank", Titles(vm));
    }

    [Fact]
    public async Task A_pin_unlocks_the_vault_with_the_stored_key()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Bank", "Bank-pass-1!");
        var quickUnlock = new QuickUnlockService();
        // The PIN wraps a copy of the active vault key, taken while the vault is still unlocked.
        var protection = quickUnlock.CreatePinProtection("246810", vm.GetActiveKeyCopy()!, CoreJobTests.FastKdf);
        var path = Path.Combine(_folder, "quick-unlock.dat");
        // The protect delegate turns the record's bytes into text; here it is Base64, which the
        // load step reverses.
        await quickUnlock.SaveProtectedAsync(new QuickUnlockData { Pin = protection }, bytes => Task.FromResult<string?>(Convert.ToBase64String(bytes)), path);
        // A protection that fails keeps the stored record.
        await Assert.ThrowsAsync<System.Security.Cryptography.CryptographicException>(() =>
            quickUnlock.SaveProtectedAsync(new QuickUnlockData { Pin = protection }, _ => Task.FromResult<string?>(null), path));
        // Locking first means the vault can only come back through the stored PIN record.
        vm.Lock();

        var stored = await quickUnlock.LoadProtectedAsync(text => Task.FromResult(Convert.FromBase64String(text)), path);
        var result = quickUnlock.TryUnlockWithPin("246810", stored.Pin!);
        // Unlocks with the key recovered from the PIN, without the master password.
        Assert.True(await vm.UnlockWithKeyAsync(result.VaultKey!));
        Assert.Equal(["Bank"], Titles(vm));
    }

    [Fact]
    public async Task An_exported_vault_imports_back_a_deleted_entry()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Bank", "Bank-pass-1!");
        await AddEntryAsync(vm, "Shop", "Shop-pass-2!");
        var file = Path.Combine(_folder, "export.tvx");
        // The export returns how many entries it wrote: both of them.
        Assert.Equal(2, await vm.ExportVaultAsync(VaultExportScope.All(), file));
        // Deletes the selected entry, which is the last one added, so only one remains visible.
        await vm.DeleteSelectedEntryAsync();
        Assert.Single(vm.VisibleEntries);

        var envelope = await vm.LoadImportEnvelopeAsync(file);
        // The export was encrypted with the active vault key, so it decrypts without a separate
        // password.
        Assert.True(vm.TryDecryptImportWithActiveKey(envelope, out var imported));
        // With Skip, Bank is already present and skipped while the deleted Shop is added back,
        // giving an added count of 1.
        var result = await vm.ApplyImportAsync(vm.AnalyzeImport(imported!), ImportConflictResolution.Skip);

        Assert.Equal(1, result.AddedCount);
        Assert.Equal(["Bank", "Shop"], Titles(vm));
    }

    [Fact]
    public async Task Csv_rows_become_entries()
    {
        var vm = await CreateVaultAsync();
        var csv = Path.Combine(_folder, "import.csv");
        // The header row names the columns that the inspection turns into a suggested mapping onto
        // entry fields.
        await File.WriteAllTextAsync(csv, "name,url,username,password\nForum,https://forum.example,ann,Forum-pass-1!\nShop,https://shop.example,bob,Shop-pass-2!\n");

        var inspection = await vm.InspectCsvFileAsync(csv);
        var incoming = vm.BuildVaultFromCsv(inspection, inspection.SuggestedMapping);
        await vm.ApplyImportAsync(vm.AnalyzeImport(incoming), ImportConflictResolution.Skip);

        Assert.Equal(["Forum", "Shop"], Titles(vm));
        // Checks that the username column was mapped as well as the title.
        Assert.Contains(vm.VisibleEntries, e => e.Title == "Forum" && e.Username == "ann");
    }

    [Fact]
    public async Task The_audit_finds_a_reused_password()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Mail", "Same-pass-123!");
        await AddEntryAsync(vm, "Shop", "Same-pass-123!");
        await AddEntryAsync(vm, "Bank", "Other-pass-456!");

        // Mail and Shop share a password while Bank does not.
        var summary = await vm.RunLocalAuditNowAsync();

        // Both entries that share the password are counted, so the result is 2 rather than 1.
        Assert.Equal(2, summary!.ReusedCount);
    }

    [Fact]
    public async Task Selecting_all_visible_entries_toggles_them_and_keeps_hidden_selections()
    {
        var vm = await CreateVaultAsync();
        await AddEntryAsync(vm, "Mail", "Mail-pass-1!");
        await AddEntryAsync(vm, "Bank", "Bank-pass-2!");
        // Multi-select starts with the selected entry, Bank, already chosen.
        vm.EnterMultiSelectMode(vm.SelectedEntry!.Id);
        // The search leaves only Mail visible, so Bank is selected but hidden.
        vm.SearchQuery = "mail";

        // The first toggle adds Mail, giving 2; the second removes only the visible Mail and keeps
        // the hidden Bank, giving 1.
        vm.ToggleSelectAllVisibleEntries();
        Assert.Equal(2, vm.MultiSelection.SelectedCount);
        vm.ToggleSelectAllVisibleEntries();
        Assert.Equal(1, vm.MultiSelection.SelectedCount);
        vm.ClearMultiSelection();
        Assert.False(vm.MultiSelection.HasSelection);
    }

    [Fact]
    public async Task The_shareware_limit_stops_an_entry_past_it()
    {
        var vm = await CreateVaultAsync();
        // The window turns the banner to a warning when this property is raised.
        bool? limitReachedWhenRaised = null;
        // Records the value at the moment the property is raised, not after the loop ends.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsSharewareLimitReached))
                limitReachedWhenRaised = vm.IsSharewareLimitReached;
        };
        // Fills the vault exactly up to the free limit, and each of these adds must succeed.
        for (var i = 0; i < SharewarePolicy.FreeEntryLimit; i++)
        {
            Assert.True(await AddEntryAsync(vm, $"Entry {i}", $"Entry-pass-{i}!"));
        }

        // One entry past the limit is refused, and the count stays at the limit.
        Assert.False(await AddEntryAsync(vm, "One too many", "Extra-pass-1!"));
        Assert.Equal(SharewarePolicy.FreeEntryLimit, vm.AllEntriesCount);
        Assert.True(vm.IsSharewareLimitReached);
        // Shows the property was raised and read true when it was.
        Assert.True(limitReachedWhenRaised);
    }
}
