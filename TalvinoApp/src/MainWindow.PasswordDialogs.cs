/*
 * Shows three modal dialogs from the main window: the free edition's entry-limit notice, a master
 * password change, and a decoy (duress) password setup. All three share the `_isDialogOpen` flag,
 * so while one of them is showing, another request returns at once. Each dialog sets the flag
 * before it shows and clears it in a `finally` block. The two password dialogs pass the typed
 * values to the view model and show the same dialog again after a failure. A successful master
 * password change then re-protects the Windows Hello quick-unlock key with the new key and saves
 * the quick-unlock data.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Windows.AppLifecycle;
using System.Net.Http;
using System;
using System.Threading.Tasks;
using Talvino.App;
using Talvino.App.ViewModels;
using Talvino.Core.Models;
using Windows.Graphics;
using Windows.System;
using Talvino.Core.Localization;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows the limit notice and, if the user picks the primary button, opens license entry.
    /// </summary>
    private async Task ShowSharewareLimitDialogAsync()
    {
        // A second call while any guarded dialog is showing does nothing, so dialogs never stack.
        if (_isDialogOpen)
        {
            return;
        }

        bool openPasswordDialog = false;
        _isDialogOpen = true;
        try
        {
            // The title and the message are both formatted with the same value. The primary button
            // is the default, so pressing Enter chooses license entry.
            var result = await new ContentDialog
            {
                Title = Strings.Format("Shareware_LimitReachedTitleFormat", 10),
                Content = Strings.Format("Shareware_AddEntryDialogMessageFormat", 10),
                PrimaryButtonText = Strings.Get("License_EnterButton"),
                CloseButtonText = Strings.Get("Common_Close"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            }.ShowAsync();

            openPasswordDialog = result == ContentDialogResult.Primary;
        }
        finally
        {
            _isDialogOpen = false;
        }

        // License entry is awaited only after the `finally` block has reset the guard, so this
        // method no longer holds the flag while that dialog runs.
        if (openPasswordDialog)
        {
            await OpenLicenseDialogAsync();
        }
    }

    /// <summary>
    /// Asks for the current, new and confirmation passwords, then lets the view model check them
    /// and change the master password. Quick unlock is updated only after a successful change.
    /// </summary>
    private async void OnChangeMasterPasswordClick(object sender, RoutedEventArgs e)
    {
        if (_isDialogOpen)
        {
            return;
        }

        _isDialogOpen = true;
        try
        {
            var currentPasswordBox = new PasswordBox
            {
                Header = Strings.Get("MasterPwd_CurrentHeader"),
                PlaceholderText = Strings.Get("MasterPwd_CurrentPlaceholder")
            };
            var newPasswordBox = new PasswordBox
            {
                Header = Strings.Get("MasterPwd_NewHeader"),
                PlaceholderText = Strings.Get("MasterPwd_NewPlaceholder")
            };
            var confirmPasswordBox = new PasswordBox
            {
                Header = Strings.Get("MasterPwd_ConfirmNewHeader"),
                PlaceholderText = Strings.Get("MasterPwd_ConfirmNewPlaceholder")
            };
            var errorInfoBar = new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = false,
                IsClosable = false
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 360 };
            panel.Children.Add(new TextBlock
            {
                Text = Strings.Get("MasterPwd_ChangeWarning"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetThemeBrush("PwTextSecondaryBrush")
            });
            panel.Children.Add(currentPasswordBox);
            panel.Children.Add(newPasswordBox);
            panel.Children.Add(confirmPasswordBox);
            panel.Children.Add(errorInfoBar);

            var dialog = new ContentDialog
            {
                Title = Strings.Get("MasterPwd_ChangeTitle"),
                Content = panel,
                PrimaryButtonText = Strings.Get("Settings_ChangePassword"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            // A failed change shows the same dialog again with the typed passwords still in place
            // and the error bar open. For example, a wrong current password returns `success`
            // false, the message is set, and the loop shows the dialog again. Only Cancel or a
            // successful change ends the loop.
            while (true)
            {
                var result = await dialog.ShowAsync();
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }

                var (success, errorMessage) = await ViewModel.ChangeMasterPasswordAsync(
                    currentPasswordBox.Password,
                    newPasswordBox.Password,
                    confirmPasswordBox.Password);
                if (!success)
                {
                    // If the view model gives no error message, a generic failure text is shown
                    // instead.
                    errorInfoBar.Message = errorMessage ?? Strings.Get("MasterPwd_ChangeFailed");
                    errorInfoBar.IsOpen = true;
                    continue;
                }

                // In a duress session the stored quick-unlock data is left as it is, and only the
                // settings are refreshed.
                if (!ViewModel.IsDuressSession)
                {
                    byte[]? keyCopy = ViewModel.GetActiveKeyCopy();
                    if (keyCopy is not null)
                    {
                        try
                        {
                            // Only a Windows Hello key that already exists is re-protected. If it
                            // is empty or missing, no new one is created here.
                            if (!string.IsNullOrEmpty(_quickUnlockData.WindowsHelloProtectedKeyBase64))
                            {
                                // The window handle is read into a local, so the background lambda
                                // captures this value instead of reading the field from another
                                // thread.
                                nint hwnd = _hwnd;
                                QuickUnlockData quickCopy = _quickUnlockData;
                                // Run off the UI thread.
                                quickCopy.WindowsHelloProtectedKeyBase64 = await Task.Run(
                                    () => _windowsHelloService.ProtectKey(keyCopy, hwnd));
                            }

                            // The PIN entry is cleared before saving, so the saved quick-unlock
                            // data holds no PIN after the change.
                            if (_quickUnlockData.Pin is not null)
                                _quickUnlockData.Pin = null;

                            await _quickUnlockService.SaveProtectedAsync(
                                _quickUnlockData, _windowsHelloService.ProtectKeyAsync);
                        }
                        finally
                        {
                            // The copied key bytes are wiped whether protecting and saving succeed
                            // or throw.
                            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keyCopy);
                        }
                    }
                }

                // Reached in both normal and duress sessions, so the settings show the
                // quick-unlock state after the change.
                await RefreshQuickUnlockSettingsAsync();
                return;
            }
        }
        finally
        {
            _isDialogOpen = false;
        }
    }

    /// <summary>
    /// Asks for the master password and a decoy password, with an option to fill the decoy vault
    /// with starter content, and saves them through the view model. It does nothing while the vault
    /// is locked or another dialog is showing.
    /// </summary>
    private async void OnConfigureDuressClick(object sender, RoutedEventArgs e)
    {
        if (_isDialogOpen || !ViewModel.IsUnlocked)
        {
            return;
        }

        _isDialogOpen = true;
        try
        {
            var masterBox = new PasswordBox
            {
                Header = Strings.Get("MasterPwd_CurrentHeader"),
                PlaceholderText = Strings.Get("Unlock_MasterPasswordPlaceholder")
            };
            var duressBox = new PasswordBox
            {
                Header = Strings.Get("Duress_PasswordHeader"),
                PlaceholderText = Strings.Get("Duress_PasswordPlaceholder")
            };
            var confirmBox = new PasswordBox
            {
                Header = Strings.Get("Duress_ConfirmHeader"),
                PlaceholderText = Strings.Get("Duress_ConfirmPlaceholder")
            };
            var populateCheckBox = new CheckBox
            {
                Content = Strings.Get("Duress_PopulateStarter"),
                IsChecked = true
            };
            var errorBar = new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = false,
                IsClosable = false
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 380 };
            panel.Children.Add(new TextBlock
            {
                Text = Strings.Get("Duress_ConfigDescription"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetThemeBrush("PwTextSecondaryBrush")
            });
            panel.Children.Add(masterBox);
            panel.Children.Add(duressBox);
            panel.Children.Add(confirmBox);
            panel.Children.Add(populateCheckBox);
            panel.Children.Add(errorBar);

            // The title tells a first-time setup apart from a change, based on whether a duress
            // password is already configured.
            var dialog = new ContentDialog
            {
                Title = ViewModel.HasDuressPasswordConfigured
                    ? Strings.Get("Duress_ChangeTitle")
                    : Strings.Get("Duress_ConfigureTitle"),
                Content = panel,
                PrimaryButtonText = Strings.Get("Common_Save"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            // This loop works like the master password loop. A failed save reopens the dialog with
            // the error shown, and only Cancel or a successful save ends it.
            while (true)
            {
                var dialogResult = await dialog.ShowAsync();
                if (dialogResult != ContentDialogResult.Primary)
                {
                    return;
                }

                var (success, errorMessage) = await ViewModel.SetDuressPasswordAsync(
                    masterBox.Password,
                    duressBox.Password,
                    confirmBox.Password,
                    populateCheckBox.IsChecked == true);

                if (!success)
                {
                    errorBar.Message = errorMessage ?? Strings.Get("Duress_ConfigureFailed");
                    errorBar.IsOpen = true;
                    continue;
                }

                // The settings panel is updated from the view model's configured state after a
                // successful save.
                SettingsPanel.LoadDuressState(ViewModel.HasDuressPasswordConfigured);
                return;
            }
        }
        finally
        {
            _isDialogOpen = false;
        }
    }

}
