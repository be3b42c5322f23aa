/*
 * The partial main window builds three dialogs in code. The first dialog asks for a
 * password and decrypts an imported encrypted vault. The second lets the user choose how an import
 * conflict is resolved. The third pages through the vault entries with masked fields. The decrypt
 * dialog holds a deferral while decryption is awaited, so a failed attempt keeps it open for a
 * retry. The preview dialog rebuilds its field list on every page change and calls ClearSecretNow
 * on the clipboard helper once it closes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.App;

public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    /// <summary>
    /// Returns decrypted vault data only when the dialog closes through its primary button. The
    /// primary click handler cancels the close on an empty password, a null decrypt result or an
    /// exception. The dialog can therefore close with Primary only after a non-null result, and
    /// Cancel returns null.
    /// </summary>
    private async Task<VaultData?> DecryptImportWithCachedPasswordDialogAsync(EncryptedVaultEnvelope envelope)
    {
        var passwordBox = new PasswordBox { PasswordRevealMode = PasswordRevealMode.Peek };
        var errorText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        // The ring stays collapsed and inactive until a decrypt attempt is running, and it is
        // reset in the handler's finally block.
        var busyRing = new ProgressRing { Width = 18, Height = 18, IsActive = false, Visibility = Visibility.Collapsed };
        var hintRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        // Formats the view model's active storage path into the hint, which sits beside the busy
        // ring in one horizontal row.
        var hintText = new TextBlock
        {
            Text = Strings.Format("Import_CachedPasswordHint", ViewModel.VaultPath),
            Opacity = 0.7,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hintRow.Children.Add(busyRing);
        hintRow.Children.Add(hintText);
        var content = new StackPanel
        {
            Spacing = 8,
            MinWidth = 360,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new FontIcon { Glyph = "\uE8D7", FontSize = 16 },
                        new TextBlock { Text = Strings.Get("Import_EncryptedExportDetected"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    }
                },
                hintRow,
                passwordBox,
                errorText,
            }
        };

        // These locals are captured and written by the click handler and read after ShowAsync
        // returns, so they carry the outcome out of the dialog.
        VaultData? decryptedResult = null;
        ContentDialog? dialog = null;
        string? acceptedPassword = null;
        // The handler is async void because the event signature requires it. The deferral makes
        // the dialog wait for Complete, so args.Cancel still takes effect even though it is set
        // after an await.
        async void ConfirmDecrypt(ContentDialog senderDialog, ContentDialogButtonClickEventArgs args)
        {
            // Without the deferral, the dialog would act on the click as soon as the handler
            // reached its first await, before any failure could cancel the close.
            var deferral = args.GetDeferral();
            try
            {
                var password = passwordBox.Password;
                // An empty password shows an error and cancels the close without calling the view
                // model. The finally block still runs and completes the deferral.
                if (string.IsNullOrEmpty(password))
                {
                    errorText.Text = Strings.Get("Import_EnterDecryptPasswordError");
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                errorText.Visibility = Visibility.Collapsed;
                // The box is disabled while awaiting so the password cannot be edited during an
                // attempt, and the ring shows that work is in progress.
                passwordBox.IsEnabled = false;
                busyRing.IsActive = true;
                busyRing.Visibility = Visibility.Visible;
                var result = await ViewModel.TryDecryptImportWithPasswordAsync(envelope, password);
                // The result is stored on every attempt, including a failed one that returns null,
                // so the value read after the dialog closes is always from the last attempt.
                decryptedResult = result;
                if (result is null)
                {
                    errorText.Text = Strings.Get("Import_InvalidPasswordOrCorrupted");
                    errorText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
                else
                {
                    acceptedPassword = password;
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown inside the dialog and the close is canceled, so
                // the user can correct the password and try again.
                errorText.Text = Strings.Format("Import_DecryptErrorFormat", ex.Message);
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                // The controls are restored and the deferral completed on every path, including
                // the empty-password return. If Complete were skipped, the dialog would never
                // finish handling the click.
                passwordBox.IsEnabled = true;
                busyRing.IsActive = false;
                busyRing.Visibility = Visibility.Collapsed;
                deferral.Complete();
            }
        }

        // In WinUI 3 a ContentDialog needs the window's XamlRoot in order to show. The primary
        // button is driven by the click handler, not by a command.
        dialog = new ContentDialog
        {
            Title = Strings.Get("Import_DecryptTitle"),
            PrimaryButtonText = Strings.Get("Common_Decrypt"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = content,
            XamlRoot = Content.XamlRoot,
            PrimaryButtonCommand = null,
        };
        // The handler is attached before ShowAsync so that the first click is already routed
        // through decryption.
        dialog.PrimaryButtonClick += ConfirmDecrypt;
        var dialogResult = await dialog.ShowAsync();
        // Any result other than Primary, such as Cancel or dismissing the dialog, yields null
        // whatever was stored.
        return dialogResult == ContentDialogResult.Primary ? decryptedResult : null;
    }

    /// <summary>
    /// Returns the radio selection when Continue is pressed and null (cancel) for any other close.
    /// Merge (KeepNewer) is used unless another option was checked.
    /// </summary>
    private async Task<ImportConflictResolution?> ShowImportConflictDialogAsync()
    {
        ImportConflictResolution? selectedResolution = ImportConflictResolution.KeepNewer;
        // Each option's Checked handler writes its value into the captured selectedResolution, and
        // the shared GroupName keeps only one option checked at a time.
        RadioButton CreateOption(string label, ImportConflictResolution? value, bool isChecked = false)
        {
            var option = new RadioButton { Content = label, GroupName = "ConflictGroup", IsChecked = isChecked };
            option.Checked += (_, _) => selectedResolution = value;
            return option;
        }

        // Merge starts checked to match the initial value of selectedResolution. If these two
        // disagreed, the result could differ from what the dialog shows.
        var chooseMergeButton = CreateOption(Strings.Get("Import_MergeOption"), ImportConflictResolution.KeepNewer, true);
        var chooseOverwriteButton = CreateOption(Strings.Get("Import_OverwriteOption"), ImportConflictResolution.Overwrite);
        var chooseCancelButton = CreateOption(Strings.Get("Import_CancelImportOption"), null);

        var content = new StackPanel
        {
            Spacing = 8,
            MinWidth = 360,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new FontIcon { Glyph = "\uE7BA", FontSize = 16 },
                        new TextBlock { Text = Strings.Get("Import_ConflictHeader"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    }
                },
                new TextBlock { Text = Strings.Get("Import_ConflictExplainer"), TextWrapping = TextWrapping.Wrap },
                chooseMergeButton,
                chooseOverwriteButton,
                chooseCancelButton,
            }
        };

        var dialog = new ContentDialog
        {
            Title = Strings.Get("Import_ConflictDialogTitle"),
            PrimaryButtonText = Strings.Get("Import_Continue"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            Content = content,
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        // Closing through the Cancel button ignores the radio choice. Picking the cancel option
        // and pressing Continue also returns null, through selectedResolution.
        if (result != ContentDialogResult.Primary)
            return null;

        return selectedResolution;
    }

    /// <summary>
    /// Shows a read-only, paged preview of the view model's entries and returns at once when there
    /// are none. The list reference is read once, so paging uses the list as it was when the dialog
    /// opened.
    /// </summary>
    private async void PreviewEntriesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        IReadOnlyList<VaultEntry> entries = ViewModel.GetAllEntries();
        if (entries.Count == 0)
            return;

        // The index is shared by UpdatePage and both navigation handlers, which keep it between 0
        // and Count - 1.
        var currentIndex = 0;
        var indexText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var fieldsPanel = new StackPanel { Spacing = 4 };
        var titleValue = new TextBlock
        {
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            FontSize = 15,
        };
        // The initial enabled state is overridden by the first UpdatePage call. It matters only
        // for deciding whether navigation is shown at all.
        var prevButton = new Button
        {
            Content = Strings.Get("Common_Previous"),
            IsEnabled = entries.Count > 1
        };
        var nextButton = new Button
        {
            Content = Strings.Get("Common_Next"),
            IsEnabled = entries.Count > 1
        };
        var statusCopyText = new TextBlock
        {
            Opacity = 0.7,
            FontSize = 12,
            Visibility = Visibility.Collapsed
        };

        // Renders the entry at currentIndex. For example, index 0 of 3 entries formats the
        // indicator with 1 and 3, disables Previous and enables Next. On the last page, index 2,
        // only Previous stays enabled.
        void UpdatePage()
        {
            var entry = entries[currentIndex];
            indexText.Text = Strings.Format("QrPreview_IndexFormat", currentIndex + 1, entries.Count);
            prevButton.IsEnabled = currentIndex > 0;
            nextButton.IsEnabled = currentIndex < entries.Count - 1;

            // A blank or whitespace title shows the localized untitled text instead of an empty
            // heading.
            titleValue.Text = string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_Untitled") : entry.Title;

            // The old fields are removed and the copy status hidden, so a message from the
            // previous page does not carry over.
            fieldsPanel.Children.Clear();
            statusCopyText.Visibility = Visibility.Collapsed;

            // AddField skips empty values, so a missing username or URL adds no row. The password
            // is always passed as secret.
            AddField(Strings.Get("QrPreview_UsernameLabel"), entry.Username, false);
            AddField(Strings.Get("Entry_Password"), entry.Password, true);
            AddField(Strings.Get("Entry_Url"), entry.Url, false);
            // The TOTP secret is added only when it is not whitespace, which is a stricter check
            // than the empty check inside AddField.
            if (!string.IsNullOrWhiteSpace(entry.TotpSecret))
                AddField(Strings.Get("QrPreview_TotpSecretLabel"), entry.TotpSecret, true);
            foreach (var field in entry.CustomFields)
            {
                // A custom field needs a non-blank name and a non-empty value, and its own
                // IsHidden flag decides whether it is masked.
                if (!string.IsNullOrWhiteSpace(field.Name) && !string.IsNullOrEmpty(field.Value))
                    AddField(field.Name, field.Value, field.IsHidden);
            }
            // Notes go in a read-only multi-line box capped at 110 pixels in height instead of a
            // copyable field row.
            if (!string.IsNullOrWhiteSpace(entry.Notes))
            {
                fieldsPanel.Children.Add(new TextBox
                {
                    Header = Strings.Get("Entry_NotesHeader"),
                    Text = entry.Notes,
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    MaxHeight = 110
                });
            }
        }

        // Adds a labeled row to fieldsPanel. Its grid has a star-width value column, an auto
        // column for the reveal toggle on secrets only, and an auto column for the copy button,
        // which lands in column 1 on plain fields and column 2 on secrets.
        void AddField(string label, string value, bool isSecret)
        {
            if (string.IsNullOrEmpty(value))
                return;

            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(new TextBlock { Text = label, FontSize = 12, Opacity = 0.7 });
            var grid = new Grid { ColumnSpacing = 6 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (isSecret)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Plain fields start revealed. For secrets this flag is flipped only by the toggle and
            // is captured per field.
            var isRevealed = !isSecret;
            // The mask length is the value's length clamped to the range 8 to 16. A 3-character
            // secret shows 8 bullets, 12 characters show 12, and 40 show 16.
            var valueBox = new TextBox
            {
                IsReadOnly = true,
                Text = isSecret ? new string('•', Math.Min(Math.Max(value.Length, 8), 16)) : value
            };
            Grid.SetColumn(valueBox, 0);
            grid.Children.Add(valueBox);

            var col = 1;
            if (isSecret)
            {
                var toggle = new Button
                {
                    Content = new FontIcon { Glyph = "\uE7B3", FontSize = 14 }
                };
                ToolTipService.SetToolTip(toggle, Strings.Get("Common_ShowHideTooltip"));
                // Each click flips the flag and rewrites the box with either the real value or a
                // mask computed the same way as the initial one.
                toggle.Click += (_, _) =>
                {
                    isRevealed = !isRevealed;
                    valueBox.Text = isRevealed ? value : new string('•', Math.Min(Math.Max(value.Length, 8), 16));
                };
                Grid.SetColumn(toggle, col++);
                grid.Children.Add(toggle);
            }

            var copyButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE8C8", FontSize = 14 }
            };
            ToolTipService.SetToolTip(copyButton, Strings.Get("Common_CopyToSecureClipboardTooltip"));
            // Copies the unmasked value even while the field is masked and passes the window's
            // DispatcherQueue to the clipboard helper. The status line then names the copied
            // field's label.
            copyButton.Click += (_, _) =>
            {
                _clipboard.CopySecret(value, DispatcherQueue);
                statusCopyText.Text = Strings.Format("Status_CopiedFieldQuotedAutoClearFormat", label);
                statusCopyText.Visibility = Visibility.Visible;
            };
            Grid.SetColumn(copyButton, col);
            grid.Children.Add(copyButton);

            panel.Children.Add(grid);
            fieldsPanel.Children.Add(panel);
        }

        // The bounds checks repeat the buttons' enabled state so the index cannot leave the list.
        prevButton.Click += (_, _) =>
        {
            if (currentIndex > 0)
            {
                currentIndex--;
                UpdatePage();
            }
        };
        nextButton.Click += (_, _) =>
        {
            if (currentIndex < entries.Count - 1)
            {
                currentIndex++;
                UpdatePage();
            }
        };

        // The first page is built before the panel and dialog exist, so the dialog opens already
        // filled.
        UpdatePage();

        var previewPanel = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new Grid
                {
                    // With no rows or columns defined, the grid layers the navigation row and the
                    // header text in one cell. When there is a single entry, an empty panel is
                    // used and the navigation controls are never added.
                    Children =
                    {
                        entries.Count > 1
                            ? new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 12,
                                Children = { prevButton, indexText, nextButton }
                            }
                            : new StackPanel(),
                        new TextBlock
                        {
                            Text = Strings.Get("Settings_EntryPreviewHeader"),
                            FontSize = 11
                        }
                    }
                },
                new StackPanel
                {
                    Padding = new Thickness(12),
                    Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"],
                    BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Spacing = 10,
                    Children =
                    {
                        titleValue,
                        fieldsPanel
                    }
                },
                statusCopyText
            }
        };

        // The dialog's only button is the primary Close button, with width limits that keep the
        // preview card narrow.
        var dialog = new ContentDialog
        {
            Title = Strings.Get("QrPreview_DialogTitle"),
            PrimaryButtonText = Strings.Get("Common_Close"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            MinWidth = 400,
            MaxWidth = 480,
            Content = previewPanel
        };

        await dialog.ShowAsync();

        // Runs after ShowAsync returns, however the dialog was closed, so any secret copied from
        // the preview is cleared as soon as the dialog goes away.
        _clipboard.ClearSecretNow();
    }
}
