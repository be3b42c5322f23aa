/*
 * Builds the main window's confirmation dialogs and template field rows in code.
 * EnsureMasterPasswordAsync and ConfirmDestructiveWithOptionAsync share the _isDialogOpen flag.
 * Each one refuses to start while the flag is set, sets it while its dialog is up and clears it in
 * a finally block, so only one of these dialogs shows at a time. Both attach their dialog to
 * RootGrid's XamlRoot and use CurrentDialogTheme so it matches the window. AddTemplateFieldRow
 * adds an editable row to a panel and a list owned by the caller, and it keeps the two in step
 * when a row is deleted.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds one template field row (name box, hide checkbox, delete button) to fieldsPanel and
    /// records its input controls in fieldRows, which the caller reads later to collect the fields;
    /// both collections change together on add and on delete.
    /// </summary>
    private static void AddTemplateFieldRow(StackPanel fieldsPanel, List<(TextBox, CheckBox)> fieldRows, string name, bool isHidden)
    {
        var row = new Grid { ColumnSpacing = 8 };
        // The name box takes the remaining width, and the checkbox and delete button size to their
        // content.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameInput = new TextBox
        {
            PlaceholderText = Strings.Get("Entry_FieldNamePlaceholder"),
            Text = name
        };
        var hiddenCheckBox = new CheckBox
        {
            Content = Strings.Get("TemplateEditor_HideField"),
            IsChecked = isHidden,
            MinWidth = 0
        };
        var deleteButton = new Button
        {
            Content = new FontIcon { Glyph = "\uE74D", FontSize = 13 }
        };
        ToolTipService.SetToolTip(deleteButton, Strings.Get("Entry_DeleteFieldTooltip"));

        // The click handler captures this pair, so delete removes exactly this row's entry; tuple
        // equality compares the two control references, so rows with identical text stay distinct.
        var entryPair = (nameInput, hiddenCheckBox);
        fieldRows.Add(entryPair);
        deleteButton.Click += (_, _) =>
        {
            // The list entry and the visual row are removed together, so the collected fields
            // always match what is on screen.
            fieldRows.Remove(entryPair);
            fieldsPanel.Children.Remove(row);
        };

        Grid.SetColumn(nameInput, 0);
        Grid.SetColumn(hiddenCheckBox, 1);
        Grid.SetColumn(deleteButton, 2);
        row.Children.Add(nameInput);
        row.Children.Add(hiddenCheckBox);
        row.Children.Add(deleteButton);
        fieldsPanel.Children.Add(row);
    }

    /// <summary>
    /// Matches client IDs ordinally and ignores case, so "AbC" and "abc" count as the same client.
    /// </summary>
    private static bool IsPairedClient(PairedBrowserClient client, string clientId)
    {
        return client.ClientId.Equals(clientId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks for the master password again and returns true only once the view model verifies it;
    /// returns false without showing anything when the vault is locked or another of these dialogs
    /// is open, and returns false when the user cancels.
    /// </summary>
    private async Task<bool> EnsureMasterPasswordAsync(string description, string title)
    {
        if (!ViewModel.IsUnlocked || _isDialogOpen)
        {
            return false;
        }

        _isDialogOpen = true;
        try
        {
            var passwordBox = new PasswordBox
            {
                Header = Strings.Get("Unlock_MasterPasswordHeader"),
                PlaceholderText = Strings.Get("MasterPwd_FullPlaceholder")
            };

            var infoBar = new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = false,
                IsClosable = false
            };

            var panel = new StackPanel { Spacing = 10, MinWidth = 340 };
            panel.Children.Add(new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetThemeBrush("PwTextSecondaryBrush")
            });
            panel.Children.Add(passwordBox);
            panel.Children.Add(infoBar);

            var dialog = new ContentDialog
            {
                Title = title,
                Content = panel,
                PrimaryButtonText = Strings.Get("Common_Confirm"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            // A ContentDialog closes whenever a button is pressed, so after a wrong password the
            // same dialog is shown again, with the password cleared and the error InfoBar now
            // open; the loop ends only on cancel or a correct password.
            while (true)
            {
                var result = await dialog.ShowAsync();
                if (result != ContentDialogResult.Primary)
                    return false;

                // Verification runs after the dialog has closed, so the user cannot change the
                // input while the check is pending.
                var ok = await ViewModel.VerifyMasterPasswordAsync(passwordBox.Password);
                if (ok)
                    return true;

                passwordBox.Password = string.Empty;
                infoBar.Message = Strings.Get("MasterPwd_Invalid");
                infoBar.IsOpen = true;
            }
        }
        finally
        {
            // Cleared in finally so that a cancel, a return from inside the loop or an exception
            // never leaves the flag set and blocks later dialogs.
            _isDialogOpen = false;
        }
    }

    /// <summary>
    /// Shows a delete confirmation that asks the user to type the item's name, and returns whether
    /// Remove was chosen together with the state of the optional checkbox.
    /// </summary>
    private async Task<(bool confirmed, bool optionChecked)> ConfirmDestructiveWithOptionAsync(string itemName, string? checkedAdditionalNote, string? additionalNote, string itemTypeLabel, string? optionLabel)
    {
        if (_isDialogOpen) return (false, false);
        _isDialogOpen = true;
        try
        {
            var panel = new StackPanel { Spacing = 12 };

            // The format that includes the note is used only when additionalNote is non-empty;
            // otherwise only the item type label is shown.
            var messageBlock = new TextBlock
            {
                Text = string.IsNullOrEmpty(additionalNote)
                    ? Strings.Format("Dialog_DeleteConfirmSimpleFormat", itemTypeLabel)
                    : Strings.Format("Dialog_DeleteConfirmWithNoteFormat", itemTypeLabel, additionalNote),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(messageBlock);

            var nameRow = new Grid { ColumnSpacing = 8 };
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nameRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var itemNameText = new TextBlock
            {
                Text = itemName,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsTextSelectionEnabled = true
            };
            Grid.SetColumn(itemNameText, 0);
            nameRow.Children.Add(itemNameText);

            var copyIcon = new FontIcon { Glyph = "\uE8C8", FontSize = 14 };
            var copyButton = new Button
            {
                Content = copyIcon,
                Padding = new Thickness(6, 4, 6, 4),
                CornerRadius = new CornerRadius(4)
            };
            ToolTipService.SetToolTip(copyButton, Strings.Get("Dialog_CopyNameTooltip"));
            // Copies the name to the clipboard, then after 200 ms swaps the button glyph for two
            // seconds before restoring the original; failures are logged instead of escaping the
            // async event handler.
            copyButton.Click += async (_, _) =>
            {
                try
                {
                    var dataPackage = new DataPackage();
                    dataPackage.SetText(itemName);
                    Clipboard.SetContent(dataPackage);
                    await Task.Delay(200);
                    copyButton.Content = new FontIcon { Glyph = "\uE73E", FontSize = 14 };
                    await Task.Delay(2000);
                    copyButton.Content = new FontIcon { Glyph = "\uE8C8", FontSize = 14 };
                }
                catch (Exception e)
                {
                    System.Diagnostics.Debug.WriteLine($"ConfirmDestructiveWithOption.CopyButton: {e}");
                }
            };
            Grid.SetColumn(copyButton, 1);
            nameRow.Children.Add(copyButton);

            var nameContainer = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Background = GetThemeBrush("SubtleFillColorSecondaryBrush"),
                BorderBrush = GetThemeBrush("CardStrokeColorDefaultBrush"),
                BorderThickness = new Thickness(1),
                Child = nameRow
            };
            panel.Children.Add(nameContainer);

            // The placeholder shows the exact name the user is expected to type.
            var confirmInput = new TextBox
            {
                Header = Strings.Get("Dialog_DeleteConfirmTypeNameHeader"),
                PlaceholderText = itemName
            };
            panel.Children.Add(confirmInput);

            // The checkbox exists only when optionLabel is non-empty; without it optionChecked is
            // always false.
            CheckBox? optionCheckBox = null;
            ContentDialog dialog = null!;
            // The Remove button is enabled only while the typed name matches the item's name.
            void UpdateDeleteConfirmButton() =>
                dialog.IsPrimaryButtonEnabled = string.Equals(confirmInput.Text.Trim(), itemName, StringComparison.Ordinal);
            if (!string.IsNullOrEmpty(optionLabel))
            {
                optionCheckBox = new CheckBox
                {
                    Content = new TextBlock { Text = optionLabel, TextWrapping = TextWrapping.Wrap },
                    IsChecked = false
                };
                // UpdateDeleteConfirmButton runs on every toggle here and on every keystroke
                // (the TextChanged handler below), because the Remove button starts disabled.
                optionCheckBox.Checked += (_, _) => UpdateDeleteConfirmButton();
                optionCheckBox.Unchecked += (_, _) => UpdateDeleteConfirmButton();
                panel.Children.Add(optionCheckBox);
            }

            // DefaultButton is Close, so pressing Enter cancels instead of deleting.
            dialog = new ContentDialog
            {
                Title = Strings.Get("Common_Delete"),
                Content = panel,
                PrimaryButtonText = Strings.Get("Common_Remove"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Close,
                IsPrimaryButtonEnabled = false,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };
            confirmInput.TextChanged += (_, _) => UpdateDeleteConfirmButton();

            var result = await dialog.ShowAsync();
            // The checkbox is read even after a cancel, so (false, true) is a possible result;
            // callers must check confirmed first.
            var optionChecked = optionCheckBox?.IsChecked == true;
            return (result == ContentDialogResult.Primary, optionChecked);
        }
        finally
        {
            _isDialogOpen = false;
        }
    }
}
