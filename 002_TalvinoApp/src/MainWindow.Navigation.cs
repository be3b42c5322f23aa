/*
 * The window's input handlers for the jobs that the other partial files leave without a trigger:
 * creating the vault or unlocking it with the master password, the PIN or Windows Hello, the sidebar filters, the search box, the entry
 * list with its multi-selection and summary panel, and the buttons that start and save an edit.
 * Each ends by bringing the list, the editor's password box and the right pane in line.
 */
using System.Security.Cryptography;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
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

    private async void ExportSelectedButton_Click(object sender, RoutedEventArgs e)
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

    private async void MultiSelectSummaryPanel_ExportRequested(object? sender, EventArgs e)
    {
        await _exportCoordinator!.ExportSelectedEntriesAsync();
        SyncEntryPanes();
    }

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
