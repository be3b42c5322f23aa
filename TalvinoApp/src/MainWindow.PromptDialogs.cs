/*
 * Builds the main window's modal dialogs in code, each from a StackPanel of controls placed in a
 * ContentDialog that is attached to RootGrid.XamlRoot and themed with CurrentDialogTheme. Each
 * method awaits ShowAsync and maps the pressed button to its result: null, or a pair of nulls, for
 * cancel, and otherwise the typed or chosen values. The group-delete confirmation and the PIN
 * setup share the _isDialogOpen flag. Each sets it on entry and clears it in finally, so a call
 * made while either dialog is showing returns at once. The import-password dialog keeps its
 * controls and outcome in an ImportDecryptPrompt, whose fields are read after the dialog closes.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    private sealed partial class ImportDecryptPrompt
    {
        /// <summary>
        /// Holds the controls and outcome of one import-password dialog, so its primary-button
        /// handler can reach them without closures; a new instance is made for each prompt.
        /// </summary>
        public MainWindow Owner = null!;
        public EncryptedVaultEnvelope Envelope = null!;
        public PasswordBox PasswordBox = null!;
        public TextBlock ErrorText = null!;
        public ProgressRing BusyRing = null!;
        /// <summary>
        /// Left null unless something sets it before the dialog closes with the primary button; it
        /// is returned together with AcceptedPassword.
        /// </summary>
        public VaultData? DecryptedResult;
        public string? AcceptedPassword;

        /// <summary>
        /// Decrypts with the typed password; an empty password or a failed decryption keeps the
        /// dialog open with an error. The deferral holds the close until the attempt ends.
        /// </summary>
        public async void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            var deferral = args.GetDeferral();
            try
            {
                var password = PasswordBox.Password;
                ErrorText.Visibility = Visibility.Collapsed;
                if (string.IsNullOrEmpty(password))
                {
                    ErrorText.Text = Strings.Get("Import_EnterDecryptPasswordError");
                    ErrorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                BusyRing.IsActive = true;
                BusyRing.Visibility = Visibility.Visible;
                DecryptedResult = await Owner.ViewModel.TryDecryptImportWithPasswordAsync(Envelope, password);
                if (DecryptedResult is null)
                {
                    ErrorText.Text = Strings.Get("Import_InvalidPasswordOrCorrupted");
                    ErrorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                else
                {
                    AcceptedPassword = password;
                }
            }
            finally
            {
                BusyRing.IsActive = false;
                BusyRing.Visibility = Visibility.Collapsed;
                deferral.Complete();
            }
        }
    }

    /// <summary>
    /// Returns the pair held in the prompt fields when the dialog closes with the primary button,
    /// and (null, null) for cancel or any other close. The envelope is only stored on the prompt
    /// here and is not read in this method.
    /// </summary>
    private async Task<(VaultData? Data, string? Password)> PromptForImportPasswordAsync(EncryptedVaultEnvelope envelope)
    {
        var prompt = new ImportDecryptPrompt();
        prompt.Owner = this;
        prompt.Envelope = envelope;
        prompt.PasswordBox = new PasswordBox
        {
            PlaceholderText = Strings.Get("Import_DecryptPasswordPlaceholder"),
        };
        prompt.ErrorText = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.IndianRed),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        prompt.BusyRing = new ProgressRing
        {
            IsActive = false,
            Visibility = Visibility.Collapsed,
            Width = 20d,
            Height = 20d,
        };
        var panel = new StackPanel { Spacing = 10d };
        panel.Children.Add(new TextBlock
        {
            Text = Strings.Get("Import_DecryptPromptMessage"),
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(prompt.PasswordBox);
        panel.Children.Add(prompt.BusyRing);
        panel.Children.Add(prompt.ErrorText);
        // Reset before showing so a result can come only from this dialog's own primary-button
        // handler.
        prompt.DecryptedResult = null;
        prompt.AcceptedPassword = null;
        var dialog = new ContentDialog
        {
            Title = Strings.Get("Import_DecryptDialogTitle"),
            Content = panel,
            PrimaryButtonText = Strings.Get("Import_DecryptButton"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = CurrentDialogTheme,
        };
        // The handler is a method on the prompt object, so it uses the prompt's fields instead of
        // capturing locals.
        dialog.PrimaryButtonClick += prompt.OnPrimaryButtonClick;

        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? (prompt.DecryptedResult, prompt.AcceptedPassword)
            : (null, null);
    }

    /// <summary>
    /// Asks before deleting a group and passes the checkbox choice to the view model. Returns
    /// without deleting if another guarded dialog is open or the user cancels.
    /// </summary>
    private async Task ConfirmDeleteCategoryAsync(CategoryItemViewModel category)
    {
        if (_isDialogOpen)
        {
            return;
        }

        // Set before any await so a second click during ShowAsync is refused by the check above.
        _isDialogOpen = true;
        try
        {
            var alsoEntriesCheckBox = new CheckBox
            {
                Content = Strings.Get("Dialog_DeleteGroupAlsoEntries"),
                IsChecked = false
            };
            var stackPanel = new StackPanel
            {
                Spacing = 10.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = Strings.Format("Dialog_DeleteGroupMessageFormat", category.Name),
                TextWrapping = TextWrapping.Wrap
            });
            stackPanel.Children.Add(alsoEntriesCheckBox);
            var contentDialog = new ContentDialog
            {
                Title = Strings.Get("Dialog_DeleteGroupTitle"),
                Content = stackPanel,
                PrimaryButtonText = Strings.Get("Common_Delete"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // IsChecked is a nullable bool, so comparing with true turns an indeterminate or null
            // state into false. The list selection and right pane are refreshed only after the
            // deletion has been awaited.
            await ViewModel.DeleteCategoryAsync(category.Id, alsoEntriesCheckBox.IsChecked == true);
            SyncEntriesListSelection();
            UpdateRightPaneVisibility();
        }
        finally
        {
            // Runs on cancel, on success and if the delete throws, so the guard can never stay
            // set.
            _isDialogOpen = false;
        }
    }

    /// <summary>
    /// Shows counts from the analysis and, only when there are conflicts, radio buttons for the
    /// resolution. Returns null on cancel. With no conflicts it returns Skip as a fixed
    /// value, since the user was offered no choice.
    /// </summary>
    private async Task<ImportConflictResolution?> ShowImportSummaryAsync(ImportAnalysis analysis)
    {
        var summary = analysis.HasConflicts
            ? Strings.Format(
                "Import_SummaryWithConflictsFormat",
                analysis.TotalIncomingEntries,
                analysis.NewEntries.Count,
                analysis.Conflicts.Count)
            : Strings.Format(
                "Import_SummaryNewOnlyFormat",
                analysis.NewEntries.Count);
        var panel = new StackPanel { Spacing = 12d };
        panel.Children.Add(new TextBlock
        {
            Text = summary,
            TextWrapping = TextWrapping.Wrap
        });
        // Default choice; its radio button starts checked. If the user never touches the group,
        // KeepNewer is returned.
        var selectedResolution = ImportConflictResolution.KeepNewer;
        if (analysis.HasConflicts)
        {
            var conflictPanel = new StackPanel { Spacing = 6d };
            conflictPanel.Children.Add(new TextBlock
            {
                Text = Strings.Get("Import_ConflictQuestion"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            var options = new[]
            {
                (Label: Strings.Get("Import_ConflictSkip"), Value: ImportConflictResolution.Skip),
                (Label: Strings.Get("Import_ConflictOverwrite"), Value: ImportConflictResolution.Overwrite),
                (Label: Strings.Get("Import_ConflictKeepNewer"), Value: ImportConflictResolution.KeepNewer),
                (Label: Strings.Get("Import_ConflictKeepBoth"), Value: ImportConflictResolution.KeepBoth)
            };
            for (int i = 0; i < options.Length; i++)
            {
                // value is declared inside the loop, so each Checked lambda captures its own
                // option. Checking the second button sets selectedResolution to
                // OverwriteWithIncoming.
                var (label, value) = options[i];
                var radio = new RadioButton
                {
                    Content = label,
                    GroupName = "ImportConflictResolutionGroup",
                    IsChecked = value == selectedResolution
                };
                // Only Checked is handled. A shared GroupName keeps exactly one button checked, so
                // the last Checked event holds the current choice.
                radio.Checked += (_, _) => selectedResolution = value;
                conflictPanel.Children.Add(radio);
            }

            panel.Children.Add(conflictPanel);
        }

        var dlg = new ContentDialog
        {
            Title = Strings.Get("Import_SummaryTitle"),
            Content = panel,
            PrimaryButtonText = Strings.Get("Import_Button"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = CurrentDialogTheme,
        };

        if (await dlg.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // selectedResolution is read after the dialog has closed, so it reflects the final radio
        // selection.
        return analysis.HasConflicts
            ? selectedResolution
            : ImportConflictResolution.Skip;
    }

    /// <summary>
    /// Asks for a new quick-unlock PIN twice and returns it once it passes
    /// QuickUnlockService.IsValidPinFormat and both boxes match. Returns null on cancel or when
    /// another guarded dialog is open.
    /// </summary>
    private async Task<string?> PromptForNewPinAsync()
    {
        if (_isDialogOpen)
        {
            return null;
        }

        _isDialogOpen = true;
        try
        {
            var pinBox = new PasswordBox
            {
                Header = Strings.Format("PinConfig_NewHeaderFormat", QuickUnlockService.MinPinLength, QuickUnlockService.MaxPinLength),
                PlaceholderText = Strings.Get("PinConfig_EnterPinPlaceholder")
            };
            var repeatBox = new PasswordBox
            {
                Header = Strings.Get("PinConfig_RepeatHeader"),
                PlaceholderText = Strings.Get("PinConfig_RepeatPlaceholder")
            };
            var errorBar = new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = false,
                IsClosable = false
            };
            var stackPanel = new StackPanel
            {
                Spacing = 10.0,
                MinWidth = 340.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = Strings.Format("PinConfig_InfoFormat", QuickUnlockService.MaxPinAttempts),
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetThemeBrush("PwTextSecondaryBrush")
            });
            stackPanel.Children.Add(pinBox);
            stackPanel.Children.Add(repeatBox);
            stackPanel.Children.Add(errorBar);
            var dialog = new ContentDialog
            {
                Title = Strings.Get("PinConfig_Title"),
                Content = stackPanel,
                PrimaryButtonText = Strings.Get("PinConfig_SaveButton"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            // The same dialog is shown again after each failed check. The password boxes keep what
            // was typed, and the error bar shows the last failure.
            while (true)
            {
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    return null;
                }

                if (!QuickUnlockService.IsValidPinFormat(pinBox.Password, out var error))
                {
                    // Falls back to a generic message when the validator gives no error text.
                    errorBar.Message = error ?? Strings.Get("Pin_InvalidShort");
                    errorBar.IsOpen = true;
                    continue;
                }

                // Format is checked first, so an invalid PIN reports the format error even when
                // the two entries also differ.
                if (pinBox.Password != repeatBox.Password)
                {
                    errorBar.Message = Strings.Get("PinConfig_Mismatch");
                    errorBar.IsOpen = true;
                    continue;
                }

                return pinBox.Password;
            }
        }
        finally
        {
            // Clears the guard whether the PIN was returned, the dialog was cancelled or ShowAsync
            // threw.
            _isDialogOpen = false;
        }
    }
}
