/*
 * Drives the window's right-hand pane and the security actions opened from it. Two flags,
 * _isSettingsOpen and _isAuditOpen, are set by the open and close methods, and
 * UpdateRightPaneVisibility turns them into the visibility of each panel. Settings handlers copy
 * the changed fields into _appSettings and either save at once or set _pendingAutoLockSettingsSave
 * and restart _saveSettingsTimer. Quick unlock handlers change the shared _quickUnlockData and
 * then persist it through SaveProtectedAsync. The auto-type handler captures the foreground
 * window, picks an entry, refocuses the target and types into it. Master and duress password
 * actions ask for the master password first, which is checked by reopening the vault file.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using Talvino.App.Controls;
using Talvino.App.Services;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Talvino.Core.ViewModels;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Opens the audit only when the vault is unlocked and EnsureUnsavedChangesHandledAsync returns
    /// true. It drops any entry edit, closes settings and makes sure a summary exists. It then
    /// hands that summary to the panel before the pane layout is recomputed.
    /// </summary>
    private async Task OpenAuditAsync()
    {
        if (!ViewModel.IsUnlocked || !await EnsureUnsavedChangesHandledAsync())
            return;

        // The editor is about to be hidden behind the audit, so the edit is cancelled rather than
        // left open and out of sight.
        if (ViewModel.IsEditingEntry)
            ViewModel.CancelEditEntry();

        // Settings must be cleared because UpdateRightPaneVisibility shows settings ahead of the
        // audit whenever both flags are set.
        _isSettingsOpen = false;
        _isAuditOpen = true;
        AuditPanel.ClearError();
        // The breach-check button gets its start caption before any check has run.
        AuditPanel.SetBreachCheckState(false);

        // The local audit runs only when no summary is cached yet. Later openings reuse the cached
        // summary until the panel asks for a refresh through AuditPanel_RefreshLocalRequested.
        if (ViewModel.AuditSummary is null)
            await ViewModel.RunLocalAuditNowAsync();

        AuditPanel.SetSummary(ViewModel.AuditSummary);
        UpdateRightPaneVisibility();
    }

    /// <summary>
    /// Closing the audit also signals any running breach check to stop, so no check keeps going
    /// while its panel is hidden.
    /// </summary>
    private void CloseAudit()
    {
        _isAuditOpen = false;
        CancelAuditBreachCheck();
        UpdateRightPaneVisibility();
    }

    private void CancelAuditBreachCheck()
    {
        // This only requests cancellation. Disposal and the reset to null happen in the finally
        // block of AuditPanel_CheckBreachesRequested once the awaited check unwinds, so a new
        // check cannot start until then.
        _auditBreachCts?.Cancel();
    }

    private void AuditPanel_CloseRequested(object? sender, EventArgs e)
    {
        CloseAudit();
    }

    /// <summary>
    /// Recomputes the local audit on request and pushes the new summary to the panel. It does
    /// nothing while the vault is locked.
    /// </summary>
    private async void AuditPanel_RefreshLocalRequested(object? sender, EventArgs e)
    {
        if (!ViewModel.IsUnlocked)
            return;

        await ViewModel.RunLocalAuditNowAsync();
        AuditPanel.SetSummary(ViewModel.AuditSummary);
    }

    /// <summary>
    /// Runs the online breach check. A non-null _auditBreachCts means a check is already running,
    /// so a second request is ignored and only one check runs at a time.
    /// </summary>
    private async void AuditPanel_CheckBreachesRequested(object? sender, EventArgs e)
    {
        if (!ViewModel.IsUnlocked || _auditBreachCts is not null)
            return;

        _auditBreachCts = new CancellationTokenSource();
        // Puts the panel in its busy state with zero counts before the first progress report
        // arrives.
        AuditPanel.SetBreachCheckState(true, 0, 0);

        // Progress<T> built on the UI thread posts its reports back to that thread, so the panel
        // can be updated directly. For example, a report of (3, 40) calls
        // SetBreachCheckState(true, 3, 40).
        var progress = new Progress<(int completed, int total)>(p =>
        {
            AuditPanel.SetBreachCheckState(true, p.completed, p.total);
        });

        try
        {
            await ViewModel.RunBreachCheckAsync(progress, _auditBreachCts.Token);
            // The summary is replaced only when the check completes; on cancel or failure the
            // panel keeps the previous summary.
            AuditPanel.SetSummary(ViewModel.AuditSummary);
            AuditPanel.SetBreachCheckState(false, 0, 0);
        }
        catch (OperationCanceledException)
        {
            // A cancelled check just leaves the busy state, with no error text.
            AuditPanel.SetBreachCheckState(false, 0, 0);
        }
        catch (Exception ex)
        {
            // Any other failure leaves the busy state and shows the exception message through the
            // localized format string.
            AuditPanel.SetBreachCheckState(false, 0, 0, Strings.Format("Audit_CheckOnlineFailedFormat", ex.Message));
        }
        finally
        {
            // Runs after success, cancel and failure alike. Setting the field back to null is what
            // allows the guard at the top of this method to accept the next check.
            _auditBreachCts?.Dispose();
            _auditBreachCts = null;
        }
    }

    private void AuditPanel_CancelBreachesRequested(object? sender, EventArgs e)
    {
        CancelAuditBreachCheck();
    }

    private void AuditPanel_NavigateToEntryRequested(object? sender, Guid targetId)
    {
        // Close the audit pane and show the entry detail view
        _isAuditOpen = false;
        // Settings is closed as well, so the entry becomes the pane's content whichever panel was
        // showing.
        _isSettingsOpen = false;
        CancelAuditBreachCheck();

        // The selection is set on the view model first. The list and the password box are then
        // brought in line with it before visibility is recomputed, so the detail view shows the
        // newly selected entry.
        ViewModel.SelectEntryById(targetId);
        SyncEntriesListSelection();
        SyncEntryPasswordBox();
        UpdateRightPaneVisibility();
    }

    /// <summary>
    /// Picks exactly one right-pane view in priority order: settings, audit, multi-select summary,
    /// entry view or editor, then the empty state. For example, with both flags false, no
    /// multi-selection, a selected entry and IsEditingEntry true, only EditorScrollViewer is
    /// visible.
    /// </summary>
    private void UpdateRightPaneVisibility()
    {
        SettingsPanel.Visibility = _isSettingsOpen ? Visibility.Visible : Visibility.Collapsed;
        // The audit shows only when settings is closed, so settings wins if both flags are true.
        AuditPanel.Visibility = !_isSettingsOpen && _isAuditOpen
            ? Visibility.Visible
            : Visibility.Collapsed;

        var showRightPaneContent = _isSettingsOpen || _isAuditOpen;
        var showMultiSelectSummary = !showRightPaneContent && ViewModel.MultiSelection.IsMultiSelectMode;
        var showEntryContent = !showRightPaneContent && !showMultiSelectSummary && ViewModel.SelectedEntry is not null;

        MultiSelectSummaryPanel.Visibility = showMultiSelectSummary ? Visibility.Visible : Visibility.Collapsed;
        EmptyStatePanel.Visibility = !showRightPaneContent && !showMultiSelectSummary && !showEntryContent ? Visibility.Visible : Visibility.Collapsed;
        ViewModeScrollViewer.Visibility = !showRightPaneContent && !showMultiSelectSummary && showEntryContent && !ViewModel.IsEditingEntry ? Visibility.Visible : Visibility.Collapsed;
        EditorScrollViewer.Visibility = !showRightPaneContent && !showMultiSelectSummary && showEntryContent && ViewModel.IsEditingEntry ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The settings button toggles: a click while settings is open closes it, otherwise settings
    /// opens on the Security section.
    /// </summary>
    private async void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isSettingsOpen)
        {
            CloseSettings();
            return;
        }

        await OpenSettingsAsync(SettingsSection.Security);
    }

    /// <summary>
    /// Opens settings after unsaved changes are handled. It fills every panel section from the
    /// current settings, autostart, duress, licence and template state before showing the pane.
    /// </summary>
    private async Task OpenSettingsAsync(SettingsSection section)
    {
        if (!await EnsureUnsavedChangesHandledAsync())
            return;

        if (ViewModel.IsEditingEntry)
            ViewModel.CancelEditEntry();

        // The audit is closed and its breach check cancelled, so at most one of the two panes is
        // flagged open.
        _isAuditOpen = false;
        CancelAuditBreachCheck();
        _isSettingsOpen = true;
        SettingsPanel.LoadSettings(_appSettings);
        SettingsPanel.LoadAutostartState(_autostartService.IsEnabled());
        SettingsPanel.LoadDuressState(ViewModel.HasDuressPasswordConfigured);
        SettingsPanel.LoadLicenseState(ViewModel.LicenseStatusSummary, ViewModel.IsLicensed);
        SettingsPanel.RefreshTemplates(ViewModel.GetAvailableTemplates());
        SettingsPanel.SelectSection(section);
        UpdateRightPaneVisibility();
        // Not awaited: the pane appears at once, and the quick unlock controls are filled in when
        // the Windows Hello availability query finishes.
        _ = RefreshQuickUnlockSettingsAsync();
    }

    /// <summary>
    /// Queries Windows Hello availability and stores it in _windowsHelloAvailable for later reuse
    /// by RefreshSettingsDynamicState. Many handlers call this after a cancel or failure so the
    /// toggles snap back to the stored state.
    /// </summary>
    private async Task RefreshQuickUnlockSettingsAsync()
    {
        _windowsHelloAvailable = await _windowsHelloService.IsAvailableAsync();
        // In a duress session both quick unlock options are reported off, whatever
        // _quickUnlockData holds, and availability is still passed through.
        if (ViewModel.IsDuressSession)
        {
            SettingsPanel.LoadQuickUnlockState(_windowsHelloAvailable, windowsHelloEnabled: false, pinEnabled: false);
            return;
        }
        // Windows Hello counts as enabled when a protected key string is stored, and a PIN counts
        // as configured when Pin is non-null.
        SettingsPanel.LoadQuickUnlockState(
            _windowsHelloAvailable,
            windowsHelloEnabled: !string.IsNullOrEmpty(_quickUnlockData.WindowsHelloProtectedKeyBase64),
            pinEnabled: _quickUnlockData.Pin is not null);
    }

    private void CloseSettings()
    {
        _isSettingsOpen = false;
        UpdateRightPaneVisibility();
    }

    private void RefreshLicenseStatus()
    {
        var status = _licenseService.GetLicenseStatus();
        ApplyLicenseStatus(status);
    }

    /// <summary>
    /// The status goes to the view model first, because the banner severity and the settings panel
    /// both read properties derived from it.
    /// </summary>
    private void ApplyLicenseStatus(LicenseStatus status)
    {
        ViewModel.SetLicenseStatus(status);
        UpdateSharewareBannerSeverity();
        SettingsPanel.LoadLicenseState(ViewModel.LicenseStatusSummary, ViewModel.IsLicensed);
    }

    private void UpdateSharewareBannerSeverity()
    {
        // The banner turns into a warning once the view model reports the shareware limit reached,
        // and is informational otherwise.
        SharewareBanner.Severity = ViewModel.IsSharewareLimitReached
            ? InfoBarSeverity.Warning
            : InfoBarSeverity.Informational;
    }

    private async void EnterLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenLicenseDialogAsync();
    }

    private async void SettingsPanel_EnterLicenseRequested(object? sender, EventArgs e)
    {
        await OpenLicenseDialogAsync();
    }

    /// <summary>
    /// _isDialogOpen keeps licence and shareware dialogs from stacking, and the finally block
    /// resets it even if the dialog throws. A null result from LicenseDialog.ShowAsync leaves the
    /// licence state untouched.
    /// </summary>
    private async Task OpenLicenseDialogAsync()
    {
        if (_isDialogOpen)
            return;

        _isDialogOpen = true;
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var activationStatus = await LicenseDialog.ShowAsync(
                _licenseService,
                ViewModel.LicenseStatus,
                hwnd,
                RootGrid.XamlRoot,
                CurrentDialogTheme);

            if (activationStatus is not null)
            {
                ApplyLicenseStatus(activationStatus);
                // A missing licensed email is shown as an empty string in the success notification
                // rather than failing the format.
                ShowNotification(Strings.Format("Notify_LicenseActivatedFormat", activationStatus.LicensedEmail ?? string.Empty), InfoBarSeverity.Success, Strings.Get("License_DialogTitle"));
            }
        }
        finally
        {
            _isDialogOpen = false;
        }
    }

    /// <summary>
    /// Shows the shareware limit dialog at most once per window instance. It is skipped while
    /// another dialog is open.
    /// </summary>
    private async Task PromptSharewareLimitReachedAsync()
    {
        if (_isDialogOpen || _sharewareLimitDialogShown)
            return;

        var openLicenseDialog = false;
        _isDialogOpen = true;
        try
        {
            // The flag is set before the dialog is shown, so the prompt is marked as shown even if
            // ShowAsync fails.
            _sharewareLimitDialogShown = true;

            var content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock
                    {
                        // The message is formatted with SharewarePolicy.FreeEntryLimit.
                        Text = Strings.Format("Shareware_LimitMessageFormat", SharewarePolicy.FreeEntryLimit),
                        TextWrapping = TextWrapping.WrapWholeWords
                    },
                    new TextBlock
                    {
                        Text = Strings.Get("Shareware_LimitHint"),
                        TextWrapping = TextWrapping.WrapWholeWords,
                        Foreground = (Brush)Application.Current.Resources["SystemFillColorCautionBrush"]
                    }
                }
            };

            var dialog = new ContentDialog
            {
                Title = Strings.Get("Shareware_LimitTitle"),
                Content = content,
                PrimaryButtonText = Strings.Get("Common_EnterLicenseShort"),
                CloseButtonText = Strings.Get("Common_Later"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            openLicenseDialog = await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally
        {
            _isDialogOpen = false;
        }

        // The licence dialog opens only once the guard is reset, as OpenLicenseDialogAsync
        // returns at once while it is set.
        if (openLicenseDialog)
            await OpenLicenseDialogAsync();
    }

    /// <summary>
    /// Reports an import. When any entries were skipped for the limit, it shows a warning whose
    /// count includes both added and duplicated entries. For example, AddedCount 6, DuplicatedCount
    /// 2 and LimitSkippedCount 3 give format arguments (8, 3, 10). Otherwise it shows the caller's
    /// success message.
    /// </summary>
    private void NotifyImportOutcome(ImportApplyResult result, string successMessageKey, string titleKey)
    {
        if (result.LimitSkippedCount > 0)
        {
            var imported = result.AddedCount + result.DuplicatedCount;
            ShowNotification(
                Strings.Format("Notify_ImportLimitReachedFormat", imported, result.LimitSkippedCount, 10),
                InfoBarSeverity.Warning,
                Strings.Get(titleKey));
            return;
        }

        ShowNotification(Strings.Get(successMessageKey), InfoBarSeverity.Success, Strings.Get(titleKey));
    }

    /// <summary>
    /// The language code is normalised once, so the stored setting and the active Strings language
    /// use the same value. The change is saved immediately, not through the debounce timer. Panel
    /// text, view model text and the tray icon are then refreshed in the new language.
    /// </summary>
    private void SettingsPanel_LanguageChanged(object? sender, string languageCode)
    {
        var normalized = Strings.NormalizeLanguageCode(languageCode);
        _appSettings.Language = normalized;
        Strings.SetLanguage(normalized);
        _settingsService.Save(_appSettings);
        RefreshSettingsDynamicState();
        ViewModel.RefreshLocalizedState();
        _trayIconService?.SetUnlockedState(ViewModel.IsUnlocked);
    }

    /// <summary>
    /// Reloads every settings section without querying Windows Hello again; it reuses the cached
    /// _windowsHelloAvailable. As in RefreshQuickUnlockSettingsAsync, a duress session forces both
    /// quick unlock options to off. Hotkeys are registered again so their status is redrawn.
    /// </summary>
    private void RefreshSettingsDynamicState()
    {
        SettingsPanel.LoadSettings(_appSettings);
        SettingsPanel.LoadQuickUnlockState(
            _windowsHelloAvailable,
            windowsHelloEnabled: !ViewModel.IsDuressSession && !string.IsNullOrEmpty(_quickUnlockData.WindowsHelloProtectedKeyBase64),
            pinEnabled: !ViewModel.IsDuressSession && _quickUnlockData.Pin is not null);
        SettingsPanel.LoadDuressState(ViewModel.HasDuressPasswordConfigured);
        SettingsPanel.LoadLicenseState(ViewModel.LicenseStatusSummary, ViewModel.IsLicensed);
        SettingsPanel.RefreshTemplates(ViewModel.GetAvailableTemplates());
        RefreshAutoTypeHotkeyRegistration();
    }

    /// <summary>
    /// The theme is stored and saved like the other settings and applied to the window's root,
    /// which the dialogs follow through CurrentDialogTheme.
    /// </summary>
    private void SettingsPanel_ThemeModeChanged(object? sender, string themeMode)
    {
        _appSettings.ThemeMode = themeMode;
        ApplyThemeMode();
        _pendingAutoLockSettingsSave = true;
        _saveSettingsTimer.Start();
    }

    private void ApplyThemeMode() =>
        RootGrid.RequestedTheme = _appSettings.ThemeMode switch { "Light" => ElementTheme.Light, "Dark" => ElementTheme.Dark, _ => ElementTheme.Default };

    private void SettingsPanel_CloseRequested(object? sender, EventArgs e)
    {
        CloseSettings();
    }

    /// <summary>
    /// Copies only the five auto-lock fields from the panel's settings object. The save is
    /// deferred: the flag marks pending work and the timer performs it, so rapid changes can share
    /// one save.
    /// </summary>
    private void SettingsPanel_AutoLockSettingsChanged(object? sender, AppSettings updated)
    {
        _appSettings.AutoLockOnIdle = updated.AutoLockOnIdle;
        _appSettings.AutoLockIdleMinutes = updated.AutoLockIdleMinutes;
        _appSettings.AutoLockOnMinimize = updated.AutoLockOnMinimize;
        _appSettings.AutoLockOnSleep = updated.AutoLockOnSleep;
        _appSettings.AutoLockOnScreenLock = updated.AutoLockOnScreenLock;
        _pendingAutoLockSettingsSave = true;
        _saveSettingsTimer.Start();
    }

    private void SettingsPanel_TraySettingsChanged(object? sender, AppSettings updated)
    {
        _appSettings.SystemTrayEnabled = updated.SystemTrayEnabled;
        _appSettings.MinimizeToTray = updated.MinimizeToTray;
        _appSettings.CloseToTray = updated.CloseToTray;
        // The tray service may be absent, so the null-conditional call skips it.
        _trayIconService?.SetVisible(_appSettings.SystemTrayEnabled);

        // When the tray is turned off while the window is hidden there, the window is restored so
        // it is not left hidden with no tray icon.
        if (!_appSettings.SystemTrayEnabled && _isHiddenToTray)
            RestoreFromTray();

        _pendingAutoLockSettingsSave = true;
        _saveSettingsTimer.Start();
    }

    /// <summary>
    /// Autostart is applied through its own service immediately, not through _appSettings. On
    /// failure the panel is reloaded with the real state so the toggle reverts, and a status
    /// message is shown.
    /// </summary>
    private void SettingsPanel_AutostartToggleRequested(object? sender, bool enabled)
    {
        var updated = _autostartService.SetEnabled(enabled);
        if (!updated)
        {
            SettingsPanel.LoadAutostartState(_autostartService.IsEnabled());
            ViewModel.StatusMessage = Strings.Get("Settings_AutostartChangeFailed");
        }
    }

    private void SettingsPanel_AutoTypeSettingsChanged(object? sender, AppSettings updated)
    {
        _appSettings.AutoTypeEnabled = updated.AutoTypeEnabled;
        _appSettings.AutoTypeHotkey = updated.AutoTypeHotkey;
        _appSettings.AutoTypeUsernameHotkey = updated.AutoTypeUsernameHotkey;
        _appSettings.AutoTypePasswordHotkey = updated.AutoTypePasswordHotkey;
        _appSettings.AutoTypeConfirmBeforeTyping = updated.AutoTypeConfirmBeforeTyping;
        // Hotkeys are registered again at once with the new combinations, while the settings save
        // itself goes through the timer.
        RefreshAutoTypeHotkeyRegistration();
        _pendingAutoLockSettingsSave = true;
        _saveSettingsTimer.Start();
    }

    /// <summary>
    /// While the panel records a new hotkey, all global hotkeys are unregistered, so pressing an
    /// existing combination reaches the recorder instead of starting auto-type. They are registered
    /// again when recording ends.
    /// </summary>
    private void SettingsPanel_HotkeyRecordingStateChanged(object? sender, bool isRecording)
    {
        if (isRecording)
        {
            _globalHotkeyService?.UnregisterAll();
            return;
        }

        RefreshAutoTypeHotkeyRegistration();
    }

    /// <summary>
    /// With auto-type off, every hotkey is unregistered and all three are reported as not
    /// registered. Otherwise each of the three modes is registered separately and its own result
    /// reported, so one combination that fails does not hide the status of the others.
    /// </summary>
    private void RefreshAutoTypeHotkeyRegistration()
    {
        if (_globalHotkeyService is null)
            return;

        if (!_appSettings.AutoTypeEnabled)
        {
            _globalHotkeyService.UnregisterAll();
            SettingsPanel.UpdateAutoTypeHotkeyStatus(false, false, _appSettings.AutoTypeHotkey, false, _appSettings.AutoTypeUsernameHotkey, false, _appSettings.AutoTypePasswordHotkey);
            return;
        }

        var listenerRegistered = _globalHotkeyService.TryRegister(AutoTypeMode.FullSequence, _appSettings.AutoTypeHotkey);
        var usernameRegistered = _globalHotkeyService.TryRegister(AutoTypeMode.UsernameOnly, _appSettings.AutoTypeUsernameHotkey);
        var passwordRegistered = _globalHotkeyService.TryRegister(AutoTypeMode.PasswordOnly, _appSettings.AutoTypePasswordHotkey);

        SettingsPanel.UpdateAutoTypeHotkeyStatus(
            enabled: true,
            fullRegistered: listenerRegistered,
            fullHotkey: _appSettings.AutoTypeHotkey,
            usernameRegistered: usernameRegistered,
            usernameHotkey: _appSettings.AutoTypeUsernameHotkey,
            passwordRegistered: passwordRegistered,
            passwordHotkey: _appSettings.AutoTypePasswordHotkey);
    }

    /// <summary>
    /// Handles an auto-type hotkey for the given mode. _isAutoTypeInProgress drops presses that
    /// arrive while one run is still active, and the finally block clears it. Every early exit
    /// either leaves a status message or returns focus to the target window.
    /// </summary>
    private async Task HandleAutoTypeHotkeyAsync(AutoTypeMode mode)
    {
        if (_isAutoTypeInProgress || !_appSettings.AutoTypeEnabled)
            return;

        _isAutoTypeInProgress = true;
        try
        {
            // The foreground window is captured first, before this window is shown or focused, so
            // the snapshot refers to the application the user was in.
            var targetSnapshot = _activeWindowService.CaptureForegroundWindow();

            // While the vault is locked, nothing is typed; the vault window is brought forward so
            // the user can unlock it.
            if (!ViewModel.IsUnlocked)
            {
                AppWindow.Show();
                _activeWindowService.TryRestoreForegroundWindow(_hwnd);
                ViewModel.StatusMessage = Strings.Get("AutoType_UnlockFirst");
                return;
            }

            // A zero handle means no foreground window was found, and the own handle means the
            // hotkey was pressed inside the vault itself. Neither is a valid target.
            if (targetSnapshot.Hwnd == 0 || targetSnapshot.Hwnd == _hwnd)
            {
                ViewModel.StatusMessage = Strings.Get("AutoType_FocusTargetFirst");
                return;
            }

            var entries = ViewModel.GetAllEntries();
            var matches = _autoTypeMatcher.FindMatches(targetSnapshot.Context, entries);
            // The last typed entry is offered as preferred only within two minutes of that typing.
            // For example, 90 seconds later it is passed to the picker; after 2 minutes and 1
            // second it is null.
            var preferredEntryId = _lastAutoTypeEntryId is not null &&
                                   (DateTimeOffset.UtcNow - _lastAutoTypeAtUtc) <= TimeSpan.FromMinutes(2)
                ? _lastAutoTypeEntryId
                : null;

            VaultEntry? selectedEntry;
            // The picker is skipped only when there is exactly one match, confirmation is off and
            // that entry needs no reprompt. In every other case, including zero matches, the
            // picker opens with the matches and all entries.
            if (matches.Count == 1 && !_appSettings.AutoTypeConfirmBeforeTyping && !matches[0].Entry.RequireMasterPasswordReprompt)
            {
                selectedEntry = matches[0].Entry;
            }
            else
            {
                var picker = new AutoTypePickerWindow(
                    targetSnapshot.Context,
                    mode,
                    matches,
                    entries,
                    preferredEntryId,
                    _appSettings.ThemeMode);

                _activeAutoTypePicker = picker;
                try
                {
                    picker.Activate();
                    selectedEntry = await picker.PickEntryAsync();
                }
                finally
                {
                    // The field is cleared only if it still refers to this picker, so a reference
                    // stored for a different picker in the meantime stays intact.
                    if (ReferenceEquals(_activeAutoTypePicker, picker))
                        _activeAutoTypePicker = null;
                }
            }

            // If the pick was cancelled, or the vault locked while the picker was open, focus
            // returns to the target and nothing is typed.
            if (selectedEntry is null || !ViewModel.IsUnlocked)
            {
                _activeWindowService.TryRestoreForegroundWindow(targetSnapshot.Hwnd);
                return;
            }

            // An entry that needs a master password reprompt brings the vault window forward for
            // the password dialog. The lock state is checked again afterwards, because the vault
            // may have locked while the dialog was waiting.
            if (selectedEntry.RequireMasterPasswordReprompt)
            {
                AppWindow.Show();
                _activeWindowService.TryRestoreForegroundWindow(_hwnd);

                if (!await ConfirmMasterPasswordAsync(
                        Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                        Strings.Format("AutoType_RepromptMessageFormat", selectedEntry.Title)))
                {
                    _activeWindowService.TryRestoreForegroundWindow(targetSnapshot.Hwnd);
                    return;
                }

                if (!ViewModel.IsUnlocked)
                {
                    _activeWindowService.TryRestoreForegroundWindow(targetSnapshot.Hwnd);
                    return;
                }
            }

            // Focus is handed back to the target and given 80 ms to settle. Typing starts only if
            // the target is still the foreground window and the vault is still unlocked.
            if (!_activeWindowService.TryRestoreForegroundWindow(targetSnapshot.Hwnd))
            {
                ViewModel.StatusMessage = Strings.Get("AutoType_RestoreFocusFailed");
                return;
            }

            await Task.Delay(80);

            if (!ViewModel.IsUnlocked || _activeWindowService.GetCurrentForegroundWindow() != targetSnapshot.Hwnd)
            {
                ViewModel.StatusMessage = Strings.Get("AutoType_RestoreFocusFailed");
                return;
            }

            // The entry is turned into input actions for the chosen mode, with the default
            // sequence as fallback. The executor receives the expected window handle and title and
            // returns false when it could not type into that window.
            var actions = _autoTypeParser.Parse(selectedEntry, mode, _appSettings.AutoTypeDefaultSequence);
            var successful = await _inputSimulator.ExecuteAsync(actions, initialDelayMs: 15, expectedForegroundWindow: targetSnapshot.Hwnd, expectedWindowTitle: targetSnapshot.Context.WindowTitle);
            if (successful)
            {
                // Only a successful run records the entry and time that drive the preferred-entry
                // rule above.
                _lastAutoTypeEntryId = selectedEntry.Id;
                _lastAutoTypeAtUtc = DateTimeOffset.UtcNow;
                ViewModel.StatusMessage = Strings.Format("AutoType_TypedFormat", selectedEntry.Title);
            }
            else
            {
                ViewModel.StatusMessage = Strings.Get("AutoType_BlockedBySystem");
            }
        }
        finally
        {
            _isAutoTypeInProgress = false;
        }
    }

    /// <summary>
    /// Handles the Windows Hello toggle. In a duress session and on every cancelled or failed step,
    /// RefreshQuickUnlockSettingsAsync is called so the toggle shows the stored state again.
    /// Enabling requires the master password, then Windows Hello verification, then a copy of the
    /// active key.
    /// </summary>
    private async void SettingsPanel_WindowsHelloToggleRequested(object? sender, bool enable)
    {
        if (ViewModel.IsDuressSession)
        {
            await RefreshQuickUnlockSettingsAsync();
            return;
        }

        if (enable)
        {
            if (!await ConfirmMasterPasswordAsync(Strings.Get("Hello_EnableTitle"), Strings.Get("Hello_EnablePrompt")))
            {
                await RefreshQuickUnlockSettingsAsync();
                return;
            }

            var verified = await _windowsHelloService.VerifyAsync(Strings.Get("Hello_ActivatePrompt"));
            if (!verified)
            {
                await ShowInfoDialogAsync(Strings.Get("Hello_ErrorTitle"), Strings.Get("Hello_CancelledOrFailed"));
                await RefreshQuickUnlockSettingsAsync();
                return;
            }

            var keyCopy = ViewModel.GetActiveKeyCopy();
            if (keyCopy is null)
            {
                await RefreshQuickUnlockSettingsAsync();
                return;
            }

            try
            {
                var hwnd = _hwnd;
                var prompt = Strings.Get("Hello_UnlockPrompt");

                // The handle and prompt are read into locals on the UI thread. The key creation
                // and protection can then run on a thread-pool thread without blocking the window.
                _quickUnlockData.WindowsHelloProtectedKeyBase64 = await Task.Run(() =>
                    _windowsHelloService.CreateAndProtectWithWindowsHello(keyCopy, hwnd, prompt));

                await _quickUnlockService.SaveProtectedAsync(_quickUnlockData, _windowsHelloService.ProtectKeyAsync);
                // Whether or not the new key is hardware-backed, the enabled status is set. When
                // it is not hardware-backed, a warning notification is also shown.
                if (_windowsHelloService.IsLastCreatedKeyHardwareBacked)
                    ViewModel.StatusMessage = Strings.Get("Hello_EnabledStatus");
                else {
                    ViewModel.StatusMessage = Strings.Get("Hello_EnabledStatus");
                    ShowNotification(Strings.Get("Settings_WindowsHelloUnavailable"), InfoBarSeverity.Warning, Strings.Get("Settings_WindowsHelloTitle"), 7);
                }
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync(Strings.Get("Hello_ErrorTitle"), Strings.Format("Hello_SaveKeyFailedFormat", ex.Message));
            }
            finally
            {
                // The key copy is zeroed whether protection succeeded or threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(keyCopy);
            }
        }
        else
        {
            // Disabling also needs the master password. The Hello key is then deleted and the
            // stored protected key cleared before the quick unlock data is saved again.
            if (!await ConfirmMasterPasswordAsync(Strings.Get("Hello_DisableTitle"), Strings.Get("Hello_DisablePrompt")))
            {
                await RefreshQuickUnlockSettingsAsync();
                return;
            }

            _windowsHelloService.DeleteWindowsHelloKey();
            _quickUnlockData.WindowsHelloProtectedKeyBase64 = null;
            await _quickUnlockService.SaveProtectedAsync(_quickUnlockData, _windowsHelloService.ProtectKeyAsync);
            ViewModel.StatusMessage = Strings.Get("Hello_DisabledStatus");
        }

        await RefreshQuickUnlockSettingsAsync();
    }

    /// <summary>
    /// Sets a PIN after master password confirmation and a validated, confirmed PIN. The active key
    /// copy is wrapped with the PIN, and that ciphertext is protected again with ProtectKeyAsync
    /// and stored base64-encoded. The whole quick unlock record is then saved.
    /// </summary>
    private async void SettingsPanel_SetPinRequested(object? sender, EventArgs e)
    {
        if (ViewModel.IsDuressSession)
        {
            await RefreshQuickUnlockSettingsAsync();
            return;
        }

        if (!await ConfirmMasterPasswordAsync(Strings.Get("Pin_SetTitle"), Strings.Get("Pin_SetPrompt")))
            return;

        var pin = await PromptNewPinDialogAsync();
        if (string.IsNullOrEmpty(pin))
            return;

        var keyCopy = ViewModel.GetActiveKeyCopy();
        if (keyCopy is null)
            return;

        try
        {
            // The PIN protection runs on a thread-pool thread. Its base64 ciphertext is decoded so
            // the raw bytes can be protected a second time.
            var pinData = await Task.Run(() => _quickUnlockService.CreatePinProtection(pin, keyCopy));
            byte[] ciphertextBytes = Convert.FromBase64String(pinData.Ciphertext);

            pinData.Ciphertext = await _windowsHelloService.ProtectKeyAsync(ciphertextBytes);
            _quickUnlockData.Pin = pinData;

            await _quickUnlockService.SaveProtectedAsync(_quickUnlockData, _windowsHelloService.ProtectKeyAsync);
            ViewModel.StatusMessage = Strings.Get("Pin_SavedStatus");
        }
        finally
        {
            // The key copy is zeroed on every path once the try block is entered.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keyCopy);
        }

        await RefreshQuickUnlockSettingsAsync();
    }

    /// <summary>
    /// Removes the stored PIN after master password confirmation and saves the quick unlock data
    /// without it.
    /// </summary>
    private async void SettingsPanel_RemovePinRequested(object? sender, EventArgs e)
    {
        if (ViewModel.IsDuressSession)
        {
            await RefreshQuickUnlockSettingsAsync();
            return;
        }

        if (!await ConfirmMasterPasswordAsync(Strings.Get("Pin_RemoveTitle"), Strings.Get("Pin_RemovePrompt")))
            return;

        _quickUnlockData.Pin = null;

        await _quickUnlockService.SaveProtectedAsync(_quickUnlockData, _windowsHelloService.ProtectKeyAsync);
        ViewModel.StatusMessage = Strings.Get("Pin_RemovedStatus");
        await RefreshQuickUnlockSettingsAsync();
    }

    /// <summary>
    /// Turning off the master password requirement at startup needs the master password; turning it
    /// on does not. On refusal or in a duress session, the panel is reloaded from _appSettings so
    /// the toggle reverts.
    /// </summary>
    private async void SettingsPanel_RequireMasterPasswordOnStartupChanged(object? sender, bool requireOnStartup)
    {
        if (ViewModel.IsDuressSession)
        {
            SettingsPanel.LoadSettings(_appSettings);
            return;
        }

        if (!requireOnStartup)
        {
            if (!await ConfirmMasterPasswordAsync(Strings.Get("StartupSecurity_Title"), Strings.Get("StartupSecurity_DisableConfirmPrompt")))
            {
                SettingsPanel.LoadSettings(_appSettings);
                return;
            }
        }

        _appSettings.RequireMasterPasswordOnStartup = requireOnStartup;
        _pendingAutoLockSettingsSave = true;
        _saveSettingsTimer.Start();
    }

    /// <summary>
    /// The settings panel's master and duress password buttons run the same dialogs as the
    /// window's menu: the view model re-keys the vault, and the quick-unlock record is re-protected
    /// or cleared there.
    /// </summary>
    private void SettingsPanel_ChangeMasterPasswordRequested(object? sender, EventArgs e) =>
        OnChangeMasterPasswordClick(SettingsPanel, new RoutedEventArgs());

    private void SettingsPanel_ConfigureDuressPasswordRequested(object? sender, EventArgs e) =>
        OnConfigureDuressClick(SettingsPanel, new RoutedEventArgs());

    private void SettingsPanel_RemoveDuressPasswordRequested(object? sender, EventArgs e) =>
        HandleRemoveDuressFromSettingsAsync();

    /// <summary>
    /// Returns true only when the typed password is the vault's master password. An empty or
    /// cancelled prompt gives false.
    /// </summary>
    private async Task<bool> ConfirmMasterPasswordAsync(string title, string description)
    {
        var input = await PromptPasswordDialogAsync(title, description);
        if (string.IsNullOrEmpty(input))
            return false;

        return await ViewModel.VerifyMasterPasswordAsync(input);
    }

    /// <summary>
    /// Repeats the PIN dialog until it is cancelled, which returns null, or gives a PIN that is
    /// valid and confirmed. Validity is checked before the match, with null treated as empty. Each
    /// retry builds a fresh dialog after an error message.
    /// </summary>
    private async Task<string?> PromptNewPinDialogAsync()
    {
        while (true)
        {
            var dialog = new TextInputDialog(
                Strings.Get("Pin_DialogTitle"),
                Strings.Format("Pin_DialogDescription", QuickUnlockService.MinPinLength, QuickUnlockService.MaxPinLength),
                primaryText: Strings.Get("Pin_DialogPrimaryName"),
                primaryPlaceholder: Strings.Get("Pin_DialogPrimaryPlaceholder"),
                confirmButtonText: Strings.Get("Common_ToSave"),
                cancelButtonText: Strings.Get("Common_Cancel"))
            {
                SecondaryPlaceholder = Strings.Get("Pin_DialogSecondaryPlaceholder"),
                RequestedTheme = CurrentDialogTheme,
                XamlRoot = RootGrid.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return null;

            var pin = dialog.PrimaryText;
            if (!QuickUnlockService.IsValidPinFormat(pin ?? string.Empty, out _))
            {
                await ShowInfoDialogAsync(Strings.Get("Pin_InvalidTitle"), Strings.Get("Pin_InvalidMessage"));
                continue;
            }

            if (pin != dialog.SecondaryText)
            {
                await ShowInfoDialogAsync(Strings.Get("Pin_MismatchTitle"), Strings.Get("Pin_MismatchMessage"));
                continue;
            }

            return pin;
        }
    }

    /// <summary>
    /// A null template opens the editor for a new template. A non-null result is saved as a custom
    /// template and the panel list is reloaded.
    /// </summary>
    private async void SettingsPanel_CreateTemplateRequested(object? sender, EventArgs e)
    {
        var modified = await ShowTemplateEditorDialogAsync(null);
        if (modified is not null)
        {
            await ViewModel.SaveCustomTemplateAsync(modified);
            SettingsPanel.RefreshTemplates(ViewModel.GetAvailableTemplates());
        }
    }

    /// <summary>
    /// The id is looked up among all available templates. An unknown id does nothing, and an edited
    /// result is saved as a custom template.
    /// </summary>
    private async void SettingsPanel_EditTemplateRequested(object? sender, string templateId)
    {
        var allTemplates = ViewModel.GetAvailableTemplates();
        var template = allTemplates.FirstOrDefault(t => t.Id == templateId);
        if (template is null)
            return;

        var modified = await ShowTemplateEditorDialogAsync(template);
        if (modified is not null)
        {
            await ViewModel.SaveCustomTemplateAsync(modified);
            SettingsPanel.RefreshTemplates(ViewModel.GetAvailableTemplates());
        }
    }

    /// <summary>
    /// Deletes the custom template with this id and reloads the panel list.
    /// </summary>
    private async void SettingsPanel_DeleteTemplateRequested(object? sender, string templateId)
    {
        await ViewModel.DeleteCustomTemplateAsync(templateId);
        SettingsPanel.RefreshTemplates(ViewModel.GetAvailableTemplates());
    }
}
