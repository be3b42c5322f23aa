/*
 * The window's input handlers for creating the vault or unlocking it with the master password, the
 * PIN or Windows Hello, the sidebar filters, the search box, the entry list with its
 * multi-selection and summary panel, the right-click menus of the category and entry rows and of
 * the favourites filter, and the buttons that start and save an edit. Each ends by bringing the
 * list, the editor's password box and the right pane in line.
 */
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Talvino.App.Services;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Windows.System;

namespace Talvino.App;

public sealed partial class MainWindow
{
    private async void UnlockButton_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation counts only while no vault exists yet, when this creates one.
        if (await ViewModel.CreateOrUnlockAsync(MasterPasswordBox.Password, ConfirmMasterPasswordBox.Password))
        {
            // A duress password is not the master password, so it unlocks no quick unlock.
            _masterPasswordUnlockedSinceStart |= !ViewModel.IsDuressSession;
            MasterPasswordBox.Password = string.Empty;
            ConfirmMasterPasswordBox.Password = string.Empty;
            SyncEntryPanes();
        }
    }

    private void MasterPasswordBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            UnlockButton_Click(sender, e);
        }
    }

    private async void PinUnlockBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            await TryUnlockWithPinAsync();
            SyncEntryPanes();
        }
    }

    /// <summary>
    /// Unwraps the vault key with Windows Hello, whose prompt blocks, on a thread-pool thread and
    /// opens the vault with it as the PIN unlock does; a cancelled or failed verification leaves
    /// the vault locked.
    /// </summary>
    private async void WindowsHelloUnlockButton_Click(object sender, RoutedEventArgs e)
    {
        var protectedKey = _quickUnlockData.WindowsHelloProtectedKeyBase64;
        if (_isQuickUnlockInProgress || string.IsNullOrEmpty(protectedKey))
        {
            return;
        }

        _isQuickUnlockInProgress = true;
        ViewModel.IsBusy = true;
        byte[]? vaultKey = null;
        try
        {
            try
            {
                vaultKey = await Task.Run(() => _windowsHelloService.UnprotectWithWindowsHello(protectedKey));
            }
            catch (Exception)
            {
                ViewModel.ErrorMessage = Strings.Get("Hello_CancelledOrFailed");
                return;
            }

            if (await ViewModel.UnlockWithKeyAsync(vaultKey))
            {
                MasterPasswordBox.Password = string.Empty;
                SyncEntryPanes();
            }
        }
        finally
        {
            if (vaultKey is not null)
            {
                CryptographicOperations.ZeroMemory(vaultKey);
            }

            ViewModel.IsBusy = false;
            _isQuickUnlockInProgress = false;
        }
    }

    private void AllEntriesButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectNavFilter(VaultNavFilter.All);
        SyncEntryPanes();
    }

    private void FavoritesButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectNavFilter(VaultNavFilter.Favorites);
        SyncEntryPanes();
    }

    private void CategoryList_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is CategoryItemViewModel category)
        {
            ViewModel.SelectNavFilter(VaultNavFilter.Category, category.Id);
            SyncEntryPanes();
        }
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ViewModel.SearchQuery = SearchTextBox.Text;
        SyncEntryPanes();
    }

    private void EntriesListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EntriesListView.SelectedItem is EntryListItemViewModel item)
        {
            ViewModel.SelectEntryFromList(item.Id);
            SyncEntryPanes();
        }
    }

    private void EntryMultiSelectCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { Tag: EntryListItemViewModel item })
        {
            ViewModel.ToggleMultiSelectEntry(item.Id);
        }
    }

    private void MultiSelectToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.MultiSelection.IsMultiSelectMode)
        {
            ViewModel.ExitMultiSelectMode();
        }
        else
        {
            ViewModel.EnterMultiSelectMode();
        }

        SyncEntryPanes();
    }

    private async void ExportSelectedButton_Click(object sender, RoutedEventArgs e) => await ExportSelectionAsync();

    /// <summary>Exports the multi-selection; the toolbar, the summary panel and the row menu share it.</summary>
    private async Task ExportSelectionAsync()
    {
        await _exportCoordinator!.ExportSelectedEntriesAsync();
        SyncEntryPanes();
    }

    private void MultiSelectSummaryPanel_ToggleSelectAllRequested(object? sender, EventArgs e)
    {
        ViewModel.ToggleSelectAllVisibleEntries();
        SyncEntryPanes();
    }

    private void MultiSelectSummaryPanel_ClearSelectionRequested(object? sender, EventArgs e)
    {
        ViewModel.ClearMultiSelection();
        SyncEntryPanes();
    }

    private void MultiSelectSummaryPanel_ExitRequested(object? sender, EventArgs e)
    {
        ViewModel.ExitMultiSelectMode();
        SyncEntryPanes();
    }

    private async void MultiSelectSummaryPanel_ExportRequested(object? sender, EventArgs e) => await ExportSelectionAsync();

    private void EditEntryButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.BeginEditEntry();
        SyncEntryPanes();
    }

    private async void SaveEntryButton_Click(object sender, RoutedEventArgs e)
    {
        await ViewModel.CommitEditEntryAsync();
        SyncEntryPanes();
    }

    /// <summary>
    /// A category row's right-click opens that category's menu: export, icon, rename and delete.
    /// </summary>
    private void CategoryRow_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (sender is FrameworkElement { DataContext: CategoryItemViewModel category })
        {
            ShowContextMenu(VaultContextMenuFactory.CreateCategoryMenu(
                category,
                ThenSync(() => ShowCategoryIconPickerAsync(category)),
                ThenSync(() => RenameCategoryAsync(category)),
                () => _exportCoordinator!.ExportFolderAsync(category.Id, category.Name),
                () => ConfirmDeleteCategoryAsync(category)), sender, args);
        }
    }

    private async Task RenameCategoryAsync(CategoryItemViewModel category)
    {
        var name = await PromptForGroupNameAsync(Strings.Get("Dialog_RenameGroupTitle"), category.Name);
        if (!string.IsNullOrWhiteSpace(name))
        {
            await ViewModel.RenameCategoryAsync(category.Id, name);
        }
    }

    private void FavoritesButton_ContextRequested(UIElement sender, ContextRequestedEventArgs args) =>
        ShowContextMenu(VaultContextMenuFactory.CreateFavoritesMenu(ViewModel.FavoritesCount > 0, _exportCoordinator!.ExportFavoritesAsync), sender, args);

    /// <summary>
    /// An entry row's right-click opens the multi-select menu while multi-select mode is on, and
    /// otherwise selects the row and opens the entry menu, whose actions work on the selection.
    /// </summary>
    private void EntryRow_ContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (sender is not FrameworkElement { DataContext: EntryListItemViewModel item })
        {
            return;
        }

        if (ViewModel.MultiSelection.IsMultiSelectMode)
        {
            ShowContextMenu(VaultContextMenuFactory.CreateMultiSelectEntryMenu(
                ViewModel.MultiSelection,
                ExportSelectionAsync,
                () => MultiSelectSummaryPanel_ToggleSelectAllRequested(this, EventArgs.Empty),
                () => MultiSelectSummaryPanel_ExitRequested(this, EventArgs.Empty)), sender, args);
            return;
        }

        ViewModel.SelectEntryFromList(item.Id);
        SyncEntryPanes();
        ShowContextMenu(VaultContextMenuFactory.CreateSingleEntryMenu(
            item,
            () => CopyUsernameButton_Click(CopyUsernameButton, new RoutedEventArgs()),
            () => CopyPasswordButton_Click(CopyPasswordButton, new RoutedEventArgs()),
            () => EntryFavoriteButton_Click(this, new RoutedEventArgs()),
            () => EditEntryButton_Click(this, new RoutedEventArgs()),
            () =>
            {
                ViewModel.EnterMultiSelectMode(item.Id);
                SyncEntryPanes();
            },
            ExportSelectedEntryQrAsync,
            async () =>
            {
                await PromptAndDeleteSelectedEntryAsync();
                SyncEntryPanes();
            }), sender, args);
    }

    private static void ShowContextMenu(MenuFlyout menu, UIElement target, ContextRequestedEventArgs args)
    {
        if (args.TryGetPosition(target, out var point))
        {
            menu.ShowAt(target, point);
        }
        else
        {
            menu.ShowAt((FrameworkElement)target);
        }

        args.Handled = true;
    }

    /// <summary>A menu action followed by the resync of the list, password box and right pane.</summary>
    private Func<Task> ThenSync(Func<Task> action) => async () =>
    {
        await action();
        SyncEntryPanes();
    };

    private void ViewPasswordRevealButton_Click(object sender, RoutedEventArgs e) =>
        ViewModel.IsPasswordRevealedInView = !ViewModel.IsPasswordRevealedInView;

    /// <summary>
    /// Ends each of these handlers as the window's own edits end: the list's selection, the
    /// editor's password box and the right pane follow the view model.
    /// </summary>
    private void SyncEntryPanes()
    {
        SyncEntriesListSelection();
        SyncEntryPasswordBox();
        UpdateRightPaneVisibility();
    }
}
