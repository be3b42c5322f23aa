/*
 * Handles the main window's vault-session events: PIN unlock, where the stored PIN key is first
 * unwrapped by _windowsHelloService and then checked by _quickUnlockService; adding entries from
 * templates; revealing or copying secrets; and locking either on request or after system idle
 * time. Most handlers forward edits to ViewModel and then resync controls through
 * SyncEntryPasswordBox, SyncEntriesListSelection and UpdateRightPaneVisibility. The
 * _syncingPasswordBox, _syncingTotpBox and _syncingRepromptCheckBox flags are raised while code
 * writes to controls itself, so the change handlers ignore those writes. Entries flagged for
 * re-prompt pass through ConfirmMasterPasswordAsync before a secret is shown or copied, and copies
 * go through _clipboard. Both lock paths here record navigation state first, unless the session is
 * a duress session, and then tear down UI state in LockVaultUiImmediate.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Talvino.Core.ViewModels;
using Talvino.App.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using System.Threading;
using Talvino.Core.Localization;
using Talvino.App.Services;

namespace Talvino.App
{
    public sealed partial class MainWindow : Window
    {

        /// <summary>
        /// Unlocks the vault from the PIN box. The stored record's ciphertext is unwrapped, copied
        /// into a fresh PinProtectionData and verified. The failed-attempt count is then copied
        /// back, and the quick-unlock data is saved again on every outcome that reaches
        /// verification, so the count is persisted whether the PIN was right or wrong.
        /// </summary>
        private async Task TryUnlockWithPinAsync()
        {
            // The in-progress flag stops a second Enter or click from starting an overlapping
            // attempt. With no PIN record there is nothing to verify.
            if (_isQuickUnlockInProgress || _quickUnlockData.Pin == null)
            {
                return;
            }

            _isQuickUnlockInProgress = true;
            ViewModel.IsBusy = true;
            try
            {
                // The PIN is read into a local and the box is cleared at once, so the typed value
                // does not stay in the control whatever the outcome.
                var pin = PinUnlockBox.Password;
                PinUnlockBox.Password = string.Empty;

                PinProtectionData unprotectedPinData;
                try
                {
                    // Any failure to unwrap is reported as a different device or account and
                    // returns before the PIN is checked, so FailedAttempts is left untouched on
                    // this path.
                    var pinKeyCiphertext = await _windowsHelloService.UnprotectKeyAsync(_quickUnlockData.Pin.Ciphertext);
                    // A new object is built instead of changing _quickUnlockData.Pin, so the
                    // stored record keeps its wrapped Ciphertext. Only the unwrapped bytes,
                    // base64-encoded, go to the verifier.
                    unprotectedPinData = new PinProtectionData
                    {
                        Salt = _quickUnlockData.Pin.Salt,
                        KdfParams = _quickUnlockData.Pin.KdfParams,
                        Nonce = _quickUnlockData.Pin.Nonce,
                        Tag = _quickUnlockData.Pin.Tag,
                        Ciphertext = Convert.ToBase64String(pinKeyCiphertext),
                        FailedAttempts = _quickUnlockData.Pin.FailedAttempts
                    };
                }
                catch
                {
                    ViewModel.ErrorMessage = Strings.Get("Pin_DifferentDeviceOrAccount");
                    return;
                }

                // Verification runs on the thread pool, keeping the UI thread free while it works.
                var result = await Task.Run(() =>
                    _quickUnlockService.TryUnlockWithPin(pin, unprotectedPinData));

                // TryUnlockWithPin updates FailedAttempts on the copy it was given. Copying the
                // value back to the stored record is what lets the saves below persist the new
                // count.
                _quickUnlockData.Pin.FailedAttempts = unprotectedPinData.FailedAttempts;

                if (result.Success && result.VaultKey is not null)
                {
                    try
                    {
                        // The record is saved before the vault is opened, so the updated count is
                        // stored even if UnlockWithKeyAsync fails or throws.
                        await _quickUnlockService.SaveProtectedAsync(
                            _quickUnlockData,
                            _windowsHelloService.ProtectKeyAsync);

                        // The master password box is cleared only when the key actually opens the
                        // vault.
                        if (await ViewModel.UnlockWithKeyAsync(result.VaultKey))
                        {
                            MasterPasswordBox.Password = string.Empty;
                        }
                    }
                    finally
                    {
                        // Zeroing in finally wipes the vault key bytes even when saving or
                        // unlocking throws.
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(result.VaultKey);
                    }
                }
                else if (result.WipedDueToMaxAttempts)
                {
                    // After too many failures the PIN record is dropped and the data is saved
                    // without it. The guard at the top then refuses any further PIN attempt, and
                    // UpdateUnlockUiMode switches the unlock UI to match.
                    _quickUnlockData.Pin = null;
                    await _quickUnlockService.SaveProtectedAsync(
                        _quickUnlockData,
                        _windowsHelloService.ProtectKeyAsync);
                    UpdateUnlockUiMode();
                    // A null ErrorMessage from the service falls back to the generic invalid-PIN
                    // text.
                    ViewModel.ErrorMessage = result.ErrorMessage ?? Strings.Get("Pin_Invalid");
                }
                else
                {
                    // Wrong PIN without a wipe: saving persists the counter that was copied back
                    // above.
                    await _quickUnlockService.SaveProtectedAsync(
                        _quickUnlockData,
                        _windowsHelloService.ProtectKeyAsync);
                    ViewModel.ErrorMessage = result.ErrorMessage ?? Strings.Get("Pin_Invalid");
                }
            }
            finally
            {
                // Both flags are reset in finally, which also covers the early return after an
                // unwrap failure, so the window is not left busy and retries are not blocked.
                ViewModel.IsBusy = false;
                _isQuickUnlockInProgress = false;
            }
        }

        /// <summary>
        /// Keeps the selected entry's re-prompt flag in step with the check box. Turning the flag
        /// on is applied directly, while turning it off first needs the master password.
        /// </summary>
        private async void RequireRepromptCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // _syncingRepromptCheckBox is true while code sets the box itself, as in the revert
            // below, so that change is not taken as a user edit.
            if (_syncingRepromptCheckBox || ViewModel.SelectedEntry is null)
            {
                return;
            }

            // IsChecked is a nullable bool, and only an explicit true counts, so an indeterminate
            // box is treated as off.
            var desired = RequireRepromptCheckBox.IsChecked == true;

            // Removing the flag is the sensitive transition: re-prompt once before allowing it.
            if (!desired && ViewModel.SelectedEntry.RequireMasterPasswordReprompt)
            {
                var approved = await ConfirmMasterPasswordAsync(
                    Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                    Strings.Format("Dialog_RepromptRevealPassword", ViewModel.SelectedEntry.Title));
                if (!approved)
                {
                    // When the user declines, the box is set back to checked with the sync flag
                    // raised. The re-entrant Changed event then returns at once, and the model
                    // keeps its flag.
                    _syncingRepromptCheckBox = true;
                    try
                    {
                        RequireRepromptCheckBox.IsChecked = true;
                    }
                    finally
                    {
                        _syncingRepromptCheckBox = false;
                    }
                    return;
                }
            }

            // Reached for any change the user makes to the box, and for an approved removal.
            ViewModel.UpdateSelectedEntryReprompt(desired);
        }

        /// <summary>
        /// The plain button adds an entry with no template id.
        /// </summary>
        private async void AddEntryButton_Click(object sender, RoutedEventArgs e)
        {
            await AddEntryWithTemplateAsync(null);
        }

        /// <summary>
        /// The split button's main part behaves like the plain button. Its flyout offers the
        /// template choices.
        /// </summary>
        private async void AddEntrySplitButton_Click(SplitButton sender, SplitButtonClickEventArgs args)
        {
            await AddEntryWithTemplateAsync(null);
        }

        /// <summary>
        /// Adds an entry, optionally from a template id. The steps run in order: limit check,
        /// unsaved-edit prompt, closing the settings and audit views and multi-select, the add
        /// itself, then a resync of the list, the password box and the right pane.
        /// </summary>
        private async Task AddEntryWithTemplateAsync(string? templateId)
        {
            // The limit is checked first, so the user learns about it before being asked about
            // unsaved changes.
            if (!ViewModel.CanAddEntry)
            {
                await PromptSharewareLimitReachedAsync();
                return;
            }

            // If the unsaved-changes prompt is not resolved, nothing is closed and nothing is
            // added.
            if (!await EnsureUnsavedChangesHandledAsync())
            {
                return;
            }

            if (_isSettingsOpen)
            {
                CloseSettings();
            }

            if (_isAuditOpen)
            {
                CloseAudit();
            }

            if (ViewModel.MultiSelection.IsMultiSelectMode)
            {
                ViewModel.ExitMultiSelectMode();
            }

            // AddNewEntryAsync can still return false, and that case is reported with the same
            // limit message.
            var added = await ViewModel.AddNewEntryAsync(templateId);
            if (!added)
            {
                await PromptSharewareLimitReachedAsync();
                return;
            }

            // The resync runs only after a successful add, so the list, the password box and the
            // pane reflect the new selection.
            SyncEntriesListSelection();
            SyncEntryPasswordBox();
            UpdateRightPaneVisibility();
        }

        /// <summary>
        /// Rebuilds the template menu on every opening, so templates added or removed since the
        /// last opening are listed.
        /// </summary>
        private void NewEntryTemplateFlyout_Opening(object sender, object e)
        {
            if (sender is not MenuFlyout flyout)
            {
                return;
            }

            // Clearing first keeps the items from piling up across openings.
            flyout.Items.Clear();

            foreach (var template in ViewModel.GetAvailableTemplates())
            {
                // Built-in and custom templates get different icons.
                var item = new MenuFlyoutItem
                {
                    Text = template.Name,
                    Icon = new FontIcon { Glyph = template.IsBuiltIn ? "\uE8F1" : "\uE734" }
                };
                // Each item's click handler captures its own template id.
                var capturedId = template.Id;
                item.Click += async (_, _) =>
                {
                    await AddEntryWithTemplateAsync(capturedId);
                };
                flyout.Items.Add(item);
            }

            flyout.Items.Add(new MenuFlyoutSeparator());

            var manageItem = new MenuFlyoutItem
            {
                Text = Strings.Get("Entry_ManageTemplates"),
                Icon = new FontIcon { Glyph = "\uE713" }
            };
            // Manage opens settings at the templates section.
            manageItem.Click += async (_, _) => await OpenSettingsAsync(SettingsSection.Templates);
            flyout.Items.Add(manageItem);
        }

        /// <summary>
        /// Rebuilds the entry settings menu from the selected entry's current state on each
        /// opening. With no entry selected it does nothing.
        /// </summary>
        private void EntrySettingsFlyout_Opening(object sender, object e)
        {
            if (sender is not MenuFlyout flyout || ViewModel.SelectedEntry is null)
            {
                return;
            }

            flyout.Items.Clear();

            var changeTemplateSubMenu = new MenuFlyoutSubItem
            {
                Text = Strings.Format("Entry_TemplatePrefixFormat", ViewModel.CurrentTemplateName),
                Icon = new FontIcon { Glyph = "\uE8F1" }
            };

            // The current template is checked through a case-insensitive id match, so "Login" and
            // "login" count as the same.
            var currentTemplateId = ViewModel.CurrentTemplate.Id;
            foreach (var template in ViewModel.GetAvailableTemplates())
            {
                var item = new ToggleMenuFlyoutItem
                {
                    Text = template.Name,
                    IsChecked = string.Equals(template.Id, currentTemplateId, StringComparison.OrdinalIgnoreCase)
                };
                var capturedId = template.Id;
                // After the template is applied, SyncEntryPasswordBox brings the password box back
                // in line with the entry.
                item.Click += (_, _) =>
                {
                    ViewModel.ApplyTemplateToSelectedEntry(capturedId);
                    SyncEntryPasswordBox();
                };
                changeTemplateSubMenu.Items.Add(item);
            }
            flyout.Items.Add(changeTemplateSubMenu);

            var showAllItem = new ToggleMenuFlyoutItem
            {
                Text = Strings.Get("Entry_ShowAllStandardFields"),
                IsChecked = ViewModel.ShowAllStandardFields
            };
            // ToggleMenuFlyoutItem flips IsChecked itself before Click fires, so the new value is
            // read straight from the item.
            showAllItem.Click += (_, _) =>
            {
                ViewModel.ShowAllStandardFields = showAllItem.IsChecked;
            };
            flyout.Items.Add(showAllItem);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var manageItem = new MenuFlyoutItem
            {
                Text = Strings.Get("Entry_ManageTemplates"),
                Icon = new FontIcon { Glyph = "\uE713" }
            };
            manageItem.Click += async (_, _) => await OpenSettingsAsync(SettingsSection.Templates);
            flyout.Items.Add(manageItem);

            flyout.Items.Add(new MenuFlyoutSeparator());

            var autoTypeEnabledItem = new ToggleMenuFlyoutItem
            {
                Text = Strings.Get("Entry_EnableAutoTypeForEntry"),
                IsChecked = ViewModel.SelectedEntry.AutoTypeEnabled
            };
            // Only the enabled flag changes, while the entry's sequence and window title pattern
            // are passed back unchanged. The selected entry is checked again because it may differ
            // from when the menu opened.
            autoTypeEnabledItem.Click += (_, _) =>
            {
                if (ViewModel.SelectedEntry != null)
                {
                    ViewModel.UpdateSelectedEntryAutoType(autoTypeEnabledItem.IsChecked, ViewModel.SelectedEntry.AutoTypeSequence, ViewModel.SelectedEntry.AutoTypeWindowTitlePattern);
                }
            };
            flyout.Items.Add(autoTypeEnabledItem);

            var autoTypeSettingsItem = new MenuFlyoutItem
            {
                Text = Strings.Get("Entry_AutoTypeSettingsMenu"),
                Icon = new FontIcon { Glyph = "\uE765" }
            };
            // Opens the per-entry auto-type dialog.
            autoTypeSettingsItem.Click += (_, _) => ShowEntryAutoTypeSettingsAsync();
            flyout.Items.Add(autoTypeSettingsItem);
        }

        /// <summary>
        /// Shows the auto-type dialog seeded with the entry's title and window pattern. On the
        /// primary button it stores the dialog's enabled flag and pattern and keeps the entry's
        /// existing sequence.
        /// </summary>
        private async Task ShowEntryAutoTypeDialogAsync()
        {
            if (ViewModel.SelectedEntry is null || Content.XamlRoot is null) return;

            // RequestedTheme is copied from RootGrid so the dialog matches the window's theme.
            var dialog = new EntryAutoTypeDialog(ViewModel.SelectedEntry.Title, ViewModel.SelectedEntry.AutoTypeWindowTitlePattern)
            {
                IsAutoTypeEnabled = ViewModel.SelectedEntry.AutoTypeEnabled,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = RootGrid.RequestedTheme
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                ViewModel.UpdateSelectedEntryAutoType(dialog.IsAutoTypeEnabled, ViewModel.SelectedEntry.AutoTypeSequence, dialog.WindowTitlePattern);
            }
        }

        /// <summary>
        /// Manual lock. Unsaved edits are resolved first, and if that prompt is not resolved the
        /// vault stays open. Navigation state is captured while the selection still exists, before
        /// locking clears it.
        /// </summary>
        private async void LockButton_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureUnsavedChangesHandledAsync())
            {
                return;
            }

            CaptureSessionNavigationState();
            LockVaultUiImmediate();
        }

        /// <summary>
        /// Runs on each dispatcher timer tick. It starts a lock when idle time reaches the timeout:
        /// with a 5-minute timeout, 5 minutes 30 seconds of idle locks, while 4 minutes 59 seconds
        /// waits for a later tick.
        /// </summary>
        private void IdleLockTimer_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
        {
            if (!ViewModel.IsUnlocked || !_appSettings.AutoLockOnIdle)
            {
                return;
            }

            // The stored minutes pass through normalization before being turned into a TimeSpan.
            var timeoutMinutes = AppSettingsService.NormalizeAutoLockIdleMinutes(_appSettings.AutoLockIdleMinutes);
            var idle = SystemSessionMonitor.GetSystemIdleTime();
            if (idle >= TimeSpan.FromMinutes(timeoutMinutes))
            {
                // The task is discarded because the tick handler is synchronous and cannot await
                // it.
                _ = PerformAutoLockAsync();
            }
        }

        /// <summary>
        /// Idle lock. Unlike the manual lock it does not prompt about unsaved edits; pending
        /// changes are saved as a draft instead. Open dialogs are then hidden and the UI is locked.
        /// </summary>
        private async Task PerformAutoLockAsync()
        {
            if (!ViewModel.IsUnlocked)
            {
                return;
            }

            // Navigation state is captured before the draft save and before locking clear
            // anything.
            CaptureSessionNavigationState();

            if (ViewModel.HasUnsavedEntryChanges)
            {
                try
                {
                    await ViewModel.SaveDraftAsync();
                }
                catch
                {
                }
            }

            // Dialogs are hidden so none stays over the locked UI.
            CloseOpenDialogs();
            LockVaultUiImmediate();
        }

        /// <summary>
        /// Stores the selected entry and group ids, the group expansion states and the favorites
        /// expansion in app settings, and saves them at once.
        /// </summary>
        private void CaptureSessionNavigationState()
        {
            // Decoy navigation must not overwrite persisted navigation state of the real vault.
            if (ViewModel.IsDuressSession)
            {
                return;
            }

            _appSettings.LastSelectedEntryId = ViewModel.SelectedEntry?.Id;
            _appSettings.LastSelectedGroupId = ViewModel.SelectedGroup?.Id;
            _appSettings.GroupExpandedStates = ViewModel.GetGroupExpandedStates();
            _appSettings.IsFavoritesExpanded = ViewModel.IsFavoritesExpanded;
            _settingsService.Save(_appSettings);
        }

        /// <summary>
        /// Hides each ContentDialog hosted in this window's open popups. Other popup contents, such
        /// as flyouts, are left open.
        /// </summary>
        private void CloseOpenDialogs()
        {
            var xamlRoot = RootGrid.XamlRoot;
            if (xamlRoot is null)
            {
                return;
            }

            var popups = VisualTreeHelper.GetOpenPopupsForXamlRoot(xamlRoot);
            foreach (var popup in popups)
            {
                if (popup.Child is ContentDialog dialog)
                {
                    dialog.Hide();
                }
            }
        }

        /// <summary>
        /// Resets window state and locks the view model. Both sync flags stay raised while the
        /// boxes are emptied, so their PasswordChanged handlers neither write empty values into the
        /// entry nor mark the vault modified.
        /// </summary>
        private void LockVaultUiImmediate()
        {
            // Any open auto-type picker is cancelled and the reference dropped.
            _activeAutoTypePicker?.CancelAndClose();
            _activeAutoTypePicker = null;
            _isSettingsOpen = false;
            _isAuditOpen = false;
            // A running audit breach check is cancelled along with closing the audit view.
            CancelAuditBreachCheck();
            _syncingPasswordBox = true;
            _syncingTotpBox = true;
            try
            {
                // Clipboard clearing is started without waiting for it.
                _ = _clipboard.ClearIfUnchangedAsync();
                // Clearing the list selection happens before ViewModel.Lock.
                EntriesListView.SelectedItem = null;
                EntryPasswordBox.Password = string.Empty;
                EntryTotpSecretBox.Password = string.Empty;
                ViewModel.Lock();
            }
            finally
            {
                _syncingPasswordBox = false;
                _syncingTotpBox = false;
            }

            // The settings and audit panes close, and a PIN or Windows Hello set or removed while
            // the vault was open shows on the lock screen.
            UpdateRightPaneVisibility();
            UpdateUnlockUiMode();
        }

        /// <summary>
        /// Writes user edits from the password box into the selected entry and marks the vault
        /// modified. Writes made by code under the sync flag are ignored.
        /// </summary>
        private void EntryPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingPasswordBox || ViewModel.SelectedEntry is null)
            {
                return;
            }

            ViewModel.SelectedEntry.Password = EntryPasswordBox.Password;
            ViewModel.NotifyVaultModified();
        }

        /// <summary>
        /// Toggles password visibility. The re-prompt applies only when going from hidden to
        /// visible; hiding never asks. Afterwards the glyph and tooltip describe the next action,
        /// so once the password is revealed the tooltip offers to hide it.
        /// </summary>
        private async void ToggleRevealButton_Click(object sender, RoutedEventArgs e)
        {
            var isHidden = EntryPasswordBox.PasswordRevealMode != PasswordRevealMode.Visible;

            // Only require reprompt when showing a previously hidden password.
            if (isHidden)
            {
                if (ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
                {
                    var approved = await ConfirmMasterPasswordAsync(
                        Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                        Strings.Format("Dialog_RepromptRevealPassword", ViewModel.SelectedEntry.Title));
                    if (!approved)
                    {
                        return;
                    }
                }
            }

            EntryPasswordBox.PasswordRevealMode = isHidden ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
            ToggleRevealIcon.Glyph = isHidden ? "\uED1A" : "\uE7B3";
            ToolTipService.SetToolTip(ToggleRevealButton, isHidden
                ? Strings.Get("Entry_HidePasswordTooltip")
                : Strings.Get("Entry_ShowPasswordTooltip"));
        }

        /// <summary>
        /// Whitespace-only input is stored as null and other input is trimmed, so " ABC " becomes
        /// "ABC". The TOTP code is then recomputed for the new secret.
        /// </summary>
        private void EntryTotpSecretBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingTotpBox || ViewModel.SelectedEntry is null)
            {
                return;
            }

            ViewModel.SelectedEntry.TotpSecret = string.IsNullOrWhiteSpace(EntryTotpSecretBox.Password)
                ? null
                : EntryTotpSecretBox.Password.Trim();
            ViewModel.RefreshTotp();
            ViewModel.NotifyVaultModified();
        }

        /// <summary>
        /// Text edits only mark the vault modified. This handler shares the password sync flag, so
        /// changes made while code syncs the controls do not count as edits.
        /// </summary>
        private void EntryField_TextChanged(object sender, global::Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            if (_syncingPasswordBox || ViewModel.SelectedEntry is null)
            {
                return;
            }

            ViewModel.NotifyVaultModified();
        }

        /// <summary>
        /// A group change marks the vault modified under the same sync rule as the text fields.
        /// </summary>
        private void EntryGroupComboBox_SelectionChanged(object sender, global::Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
        {
            if (_syncingPasswordBox || ViewModel.SelectedEntry is null)
            {
                return;
            }

            ViewModel.NotifyVaultModified();
        }

        /// <summary>
        /// Same reveal rule as the password toggle, applied to the TOTP secret box with
        /// TOTP-specific prompt text and tooltips.
        /// </summary>
        private async void ToggleTotpRevealButton_Click(object sender, RoutedEventArgs e)
        {
            var isHidden = EntryTotpSecretBox.PasswordRevealMode != PasswordRevealMode.Visible;

            // Only require reprompt when showing a previously hidden TOTP secret.
            if (isHidden)
            {
                if (ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
                {
                    var approved = await ConfirmMasterPasswordAsync(
                        Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                        Strings.Format("Dialog_RepromptRevealTotp", ViewModel.SelectedEntry.Title));
                    if (!approved)
                    {
                        return;
                    }
                }
            }

            EntryTotpSecretBox.PasswordRevealMode = isHidden ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
            ToggleTotpRevealIcon.Glyph = isHidden ? "\uED1A" : "\uE7B3";
            ToolTipService.SetToolTip(ToggleTotpRevealButton, isHidden
                ? Strings.Get("Entry_HideTotpTooltip")
                : Strings.Get("Entry_ShowTotpTooltip"));
        }

        /// <summary>
        /// Redraws the decorative pattern on every resize. The canvas is clipped to the panel and
        /// refilled with rotated icons on a 72-unit grid, with every other row shifted by half a
        /// tile. One extra row and column keep the edges filled, and the clip hides whatever spills
        /// past them.
        /// </summary>
        private void EmptyStatePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var width = e.NewSize.Width;
            var height = e.NewSize.Height;
            // A zero size leaves nothing to draw or clip.
            if (width <= 0 || height <= 0)
            {
                return;
            }

            EmptyStatePatternCanvas.Clip = new RectangleGeometry
            {
                Rect = new Windows.Foundation.Rect(0, 0, width, height)
            };

            const double tileSize = 72d;
            EmptyStatePatternCanvas.Children.Clear();

            // For a width of 300, Math.Ceiling(300 / 72) is 5, plus 1 gives 6 columns.
            var cellsX = (int)Math.Ceiling(width / tileSize) + 1;
            var cellsY = (int)Math.Ceiling(height / tileSize) + 1;

            for (var y = 0; y < cellsY; y++)
            {
                // Odd rows shift right by 36 and even rows by 0.
                var rowOffset = (y % 2) * (tileSize / 2d);

                for (var x = 0; x < cellsX; x++)
                {
                    // The glyph index is (y * 3 + x) modulo the glyph count. Row 1, column 2 gives
                    // 5 before the modulo, so each row starts three glyphs further along than the
                    // row above.
                    var glyph = EmptyPatternGlyphs[(y * 3 + x) % EmptyPatternGlyphs.Length];
                    // Tilts alternate in a checkerboard: cells with an even x + y lean -16 degrees
                    // and the rest lean 14.
                    var angle = ((x + y) % 2 == 0) ? -16d : 14d;

                    var icon = new FontIcon
                    {
                        Glyph = glyph,
                        FontSize = 20,
                        RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                        RenderTransform = new RotateTransform { Angle = angle }
                    };

                    // For x = 2 and y = 1: left is 144 + 36 - 10 = 170 and top is 72 + 8 = 80.
                    Canvas.SetLeft(icon, (x * tileSize) + rowOffset - 10);
                    Canvas.SetTop(icon, (y * tileSize) + 8);
                    EmptyStatePatternCanvas.Children.Add(icon);
                }
            }
        }

        /// <summary>
        /// Generates a 20-character password and shows it in an editable box. Copy puts the current
        /// text on the clipboard with a 30-second clear, and Use writes the possibly edited text to
        /// the selected entry, then resyncs the password box.
        /// </summary>
        private async void GeneratePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            var password = new PasswordGeneratorService().Generate(length: 20);

            var panel = new StackPanel { Spacing = 8 };

            var passwordBox = new TextBox
            {
                Text = password,
                IsReadOnly = false,
                FontFamily = new FontFamily("Consolas"),
                TextWrapping = TextWrapping.Wrap
            };
            var copyButton = new Button
            {
                Content = Strings.Get("Dialog_Generator_Copy"),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            copyButton.Click += (_, _) =>
            {
                // The text box is read at click time, so any edits made in the dialog are what
                // gets copied.
                _clipboard.CopySecret(passwordBox.Text, DispatcherQueue, TimeSpan.FromSeconds(30));
                ViewModel.StatusMessage = Strings.Get("Status_CopiedOneTimePasswordAutoClear30s");
            };
            panel.Children.Add(passwordBox);
            panel.Children.Add(copyButton);

            var dialog = new ContentDialog
            {
                Title = Strings.Get("Dialog_Generator_Title"),
                Content = panel,
                PrimaryButtonText = Strings.Get("Common_Use"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            {
                if (ViewModel.SelectedEntry is { } entry)
                {
                    entry.Password = passwordBox.Text;
                    ViewModel.NotifyVaultModified();
                }
                SyncEntryPasswordBox();
            }
        }
        /// <summary>
        /// Sets item availability each time the menu opens: copy and select all need a non-empty
        /// password, and paste needs text on the clipboard. An error reading the clipboard leaves
        /// paste disabled.
        /// </summary>
        private void EntryPasswordContextFlyout_Opening(object sender, object e)
        {
            var hasPassword = !string.IsNullOrEmpty(EntryPasswordBox.Password);

            EntryPasswordCopyItem.IsEnabled = hasPassword;
            EntryPasswordSelectAllItem.IsEnabled = hasPassword;

            try
            {
                var content = Clipboard.GetContent();
                EntryPasswordPasteItem.IsEnabled = content.Contains(StandardDataFormats.Text);
            }
            catch
            {
                EntryPasswordPasteItem.IsEnabled = false;
            }
        }
        /// <summary>
        /// The context-menu copy applies the same re-prompt as the copy button but copies the box's
        /// current contents instead of the entry's stored password.
        /// </summary>
        private async void EntryPasswordCopyItem_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
            {
                var approved = await ConfirmMasterPasswordAsync(
                    Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                    Strings.Format("Dialog_RepromptCopyPassword", ViewModel.SelectedEntry.Title));
                if (!approved)
                {
                    return;
                }
            }

            CopyFieldWithFeedback(
                EntryPasswordBox.Password,
                Strings.Get("FieldLabel_Password"),
                CopyPasswordButton,
                CopyPasswordIcon,
                Strings.Get("Entry_CopyPasswordTooltip"));
        }
        /// <summary>
        /// Setting Password raises PasswordChanged, so EntryPasswordBox_PasswordChanged writes the
        /// pasted text into the entry and marks the vault modified.
        /// </summary>
        private async void EntryPasswordPasteItem_Click(object sender, RoutedEventArgs e)
        {
            var content = Clipboard.GetContent();
            if (!content.Contains(StandardDataFormats.Text))
            {
                return;
            }

            var text = await content.GetTextAsync();
            EntryPasswordBox.Focus(FocusState.Programmatic);
            EntryPasswordBox.Password = text;
        }

        private void EntryPasswordSelectAllItem_Click(object sender, RoutedEventArgs e)
        {
            EntryPasswordBox.SelectAll();
        }
        /// <summary>
        /// The username is copied without any re-prompt.
        /// </summary>
        private void CopyUsernameButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedEntry is null)
            {
                return;
            }

            CopyFieldWithFeedback(
                ViewModel.SelectedEntry.Username,
                Strings.Get("FieldLabel_Login"),
                CopyUsernameButton,
                CopyUsernameIcon,
                Strings.Get("Entry_CopyUsernameTooltip"));
        }

        /// <summary>
        /// Copies the entry's stored password, gated by the re-prompt when the entry is flagged.
        /// </summary>
        private async void CopyPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedEntry is null)
            {
                return;
            }

            if (ViewModel.SelectedEntry.RequireMasterPasswordReprompt)
            {
                var approved = await ConfirmMasterPasswordAsync(
                    Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                    Strings.Format("Dialog_RepromptCopyPassword", ViewModel.SelectedEntry.Title));
                if (!approved)
                {
                    return;
                }
            }

            CopyFieldWithFeedback(
                ViewModel.SelectedEntry.Password,
                Strings.Get("FieldLabel_Password"),
                CopyPasswordButton,
                CopyPasswordIcon,
                Strings.Get("Entry_CopyPasswordTooltip"));
        }

        /// <summary>
        /// Requires a valid TOTP and copies the current code, not the secret behind it.
        /// </summary>
        private async void CopyTotpButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ViewModel.HasValidTotp)
            {
                return;
            }

            if (ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
            {
                var approved = await ConfirmMasterPasswordAsync(
                    Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                    Strings.Format("Dialog_RepromptCopyTotp", ViewModel.SelectedEntry.Title));
                if (!approved)
                {
                    return;
                }
            }

            CopyFieldWithFeedback(
                ViewModel.RawTotpCode,
                Strings.Get("FieldLabel_TotpCode"),
                CopyTotpButton,
                CopyTotpIcon,
                Strings.Get("Entry_CopyTotpTooltip"));
        }

        /// <summary>
        /// The URL is copied without any re-prompt.
        /// </summary>
        private void CopyUrlButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedEntry is null)
            {
                return;
            }

            CopyFieldWithFeedback(
                ViewModel.SelectedEntry.Url,
                Strings.Get("Entry_Url"),
                CopyUrlButton,
                CopyUrlIcon,
                Strings.Get("Entry_CopyUrlTooltip"));
        }

        /// <summary>
        /// Shared copy path. Null or empty values are skipped silently with no status message.
        /// Otherwise the value is copied with a null clear delay, unlike the generator's 30
        /// seconds, then the status is set and button feedback starts.
        /// </summary>
        private void CopyFieldWithFeedback(
            string value,
            string fieldLabel,
            Button button,
            FontIcon icon,
            string originalToolTip)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            _clipboard.CopySecret(
                value,
                DispatcherQueue,
                null);
            ViewModel.StatusMessage = Strings.Format("Status_CopiedFieldAutoClearFormat", fieldLabel);
            // The feedback task is not awaited, so the click handler returns right after the copy.
            ShowCopyFeedbackAsync(button, icon, originalToolTip);
        }
    }
}
