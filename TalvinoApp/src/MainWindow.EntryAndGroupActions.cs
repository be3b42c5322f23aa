/*
 * Handles the main window's entry and group actions: copy feedback, password history, favorites,
 * group add, rename and delete, an icon and colour picker, CSV import, and QR export and import.
 * Dialogs set _isDialogOpen while shown, and the favorite toggle ignores clicks while it is set.
 * Secret-revealing actions on entries flagged RequireMasterPasswordReprompt first call
 * ConfirmMasterPasswordAsync and go on only when it returns true. CSV and QR imports share the
 * same later steps: AnalyzeImport, PromptImportSummaryAsync, ApplyImportAsync, then resyncing the
 * list and right pane. Icon colour inputs rebuild each other under the _syncingIconColor guard.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Controls;
using Talvino.App.Services;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Swaps the button's icon to a success glyph, brush and tooltip for two seconds, then restores
    /// them. _copyFeedbackTokens holds at most one pending restore per button, so a second click
    /// within the window replaces the first one instead of racing it.
    /// </summary>
    private async Task ShowCopyFeedbackAsync(Button button, FontIcon icon, string originalToolTip)
    {
        // A restore already pending for this button is cancelled. Its Task.Delay then throws, so
        // its reset is skipped and the new feedback keeps the icon until its own delay ends.
        if (_copyFeedbackTokens.TryGetValue(button, out var existing))
        {
            existing.Cancel();
            existing.Dispose();
        }

        var cts = new CancellationTokenSource();
        _copyFeedbackTokens[button] = cts;

        icon.Glyph = "\uE73E"; // Checkmark

        // Uses the theme's success brush when the app resources define it, and otherwise falls
        // back to a fixed green.
        if (Application.Current.Resources.TryGetValue("SystemFillColorSuccessBrush", out var res) && res is Brush brush)
        {
            icon.Foreground = brush;
        }
        else
        {
            icon.Foreground = new SolidColorBrush(Colors.MediumSeaGreen);
        }

        ToolTipService.SetToolTip(button, Strings.Get("Common_Copied"));

        // Cancellation means a newer click owns the button, so the glyph, colour and tooltip are
        // left alone.
        try
        {
            await Task.Delay(2000, cts.Token);

            icon.Glyph = "\uE8C8"; // Copy
            // ClearValue rather than assigning a brush, so the icon goes back to whatever
            // foreground its style or inheritance gives.
            icon.ClearValue(FontIcon.ForegroundProperty);
            ToolTipService.SetToolTip(button, originalToolTip);
        }
        catch (TaskCanceledException)
        {
        }
        finally
        {
            // Removes the entry only if it still maps to this call's source. Example: click A
            // starts, click B replaces it, then A's finally runs and sees B's source, so B's entry
            // stays.
            if (_copyFeedbackTokens.TryGetValue(button, out var current) && current == cts)
            {
                _copyFeedbackTokens.Remove(button);
            }

            cts.Dispose();
        }
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        await PromptAndDeleteSelectedEntryAsync();
        SyncEntryPanes();
    }

    private void TogglePasswordHistoryButton_Click(object sender, RoutedEventArgs e) =>
        ViewModel.TogglePasswordHistoryExpanded();

    private async void ToggleHistoryRevealButton_Click(object sender, RoutedEventArgs e)
    {
        // The history item arrives through the button's Tag, so a click on a button without such a
        // Tag does nothing.
        if (sender is Button button && button.Tag is PasswordHistoryItemViewModel item)
        {
            // The prompt runs for both reveal and hide, since the toggle is only reached after a
            // successful confirmation.
            if (ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
            {
                if (!await ConfirmMasterPasswordAsync(Strings.Get("Dialog_MasterPasswordRequiredTitle"), Strings.Format("Dialog_RepromptRevealPassword", ViewModel.SelectedEntry.Title)))
                {
                    return;
                }
            }

            ViewModel.ToggleHistoryItemRevealed(item);
        }
    }

    private async void CopyHistoryPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is PasswordHistoryItemViewModel item)
        {
            if (ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
            {
                if (!await ConfirmMasterPasswordAsync(Strings.Get("Dialog_MasterPasswordRequiredTitle"), Strings.Format("Dialog_RepromptCopyPassword", ViewModel.SelectedEntry.Title)))
                {
                    return;
                }
            }

            // Animated feedback needs a FontIcon as the button content; any other content falls
            // back to a plain copy plus a status message.
            var copyIcon = button.Content as FontIcon;

            if (copyIcon is not null)
            {
                CopyFieldWithFeedback(item.Entry.Password, Strings.Get("FieldLabel_HistoryPassword"), button, copyIcon, Strings.Get("Entry_CopyHistoryPasswordTooltip"));
            }
            else
            {
                _clipboard.CopySecret(item.Entry.Password, DispatcherQueue);
                ViewModel.StatusMessage = Strings.Get("Status_CopiedHistoryPassword");
            }
        }
    }

    private async void RestoreHistoryPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: PasswordHistoryItemViewModel item })
        {
            // SyncEntryPasswordBox runs only after the restore has completed, so it sees the
            // updated state.
            await ViewModel.RestorePasswordFromHistoryAsync(item);
            SyncEntryPasswordBox();
        }
    }

    private async void ClearPasswordHistoryButton_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.ClearPasswordHistoryAsync();

    private void EntryFavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a dialog is up or the vault is locked, so a click cannot change an entry
        // behind a modal prompt.
        if (_isDialogOpen || !ViewModel.IsUnlocked)
        {
            return;
        }

        ViewModel.ToggleSelectedEntryFavorite();
        // Resyncs the list selection with the view model after the favorite flag changes.
        SyncEntriesListSelection();
    }

    /// <summary>
    /// Walks up the visual tree, starting with the given object itself, and returns the first
    /// element of type T, or null once the root is passed.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    private async void AddGroupButton_Click(object sender, RoutedEventArgs e)
    {
        // Any pending edits must be saved or discarded first; cancelling the unsaved-changes
        // dialog cancels the add.
        if (!await EnsureUnsavedChangesHandledAsync())
        {
            return;
        }

        var name = await PromptForGroupNameAsync(Strings.Get("Nav_AddCategoryTooltip"), string.Empty);

        // The prompt returns null on Cancel and may return blank text on OK; both are ignored.
        if (name is not null && !string.IsNullOrWhiteSpace(name))
        {
            await ViewModel.AddGroupAsync(name);
            SyncEntriesListSelection();
            UpdateRightPaneVisibility();
        }
    }

    private async void RenameGroupButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns without prompting when no group is selected; the current name is used to prefill
        // the text box.
        var currentName = ViewModel.SelectedGroup?.Name;
        if (currentName is null)
        {
            return;
        }

        var name = await PromptForGroupNameAsync(Strings.Get("Dialog_RenameGroupTitle"), currentName);

        if (name is not null && !string.IsNullOrWhiteSpace(name))
        {
            await ViewModel.RenameSelectedGroupAsync(name);
        }
    }

    private async void DeleteGroupButton_Click(object sender, RoutedEventArgs e) =>
        await PromptAndDeleteSelectedGroupAsync();

    /// <summary>
    /// Returns true when the caller may go on: either nothing is unsaved, or the chosen Save or
    /// Discard really cleared HasUnsavedChanges. Cancel or closing the dialog returns false.
    /// </summary>
    private async Task<bool> EnsureUnsavedChangesHandledAsync()
    {
        if (!ViewModel.HasUnsavedChanges)
        {
            return true;
        }

            var dialog = new ContentDialog
            {
                Title = Strings.Get("Dialog_UnsavedChangesTitle"),
                Content = Strings.Get("Dialog_UnsavedChangesBody"),
            PrimaryButtonText = Strings.Get("Dialog_Save"),
            SecondaryButtonText = Strings.Get("Common_Discard"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = CurrentDialogTheme,
        };

        _isDialogOpen = true;
        
        // Equal minimum and maximum widths pin this dialog to 420 wide.
        dialog.Resources["ContentDialogMinWidth"] = 420.0;
        dialog.Resources["ContentDialogMaxWidth"] = 420.0;
        
        ContentDialogResult result;
        // The finally resets the flag even if ShowAsync throws, so favorite toggles are not left
        // blocked.
        try
        {
            result = await dialog.ShowAsync();
        }
        finally
        {
            _isDialogOpen = false;
        }

        if (result == ContentDialogResult.Primary)
        {
            // Checks the flag after saving instead of assuming success, so a save that leaves
            // changes pending stops the caller's action.
            await ViewModel.SaveVaultAsync();
            return !ViewModel.HasUnsavedChanges;
        }

        if (result == ContentDialogResult.Secondary)
        {
            // Discard drops the in-memory edits.
            ViewModel.DiscardUnsavedChanges();
            return !ViewModel.HasUnsavedChanges;
        }

        return false;
    }

    private async Task PromptAndDeleteSelectedEntryAsync()
    {
        if (ViewModel.SelectedEntry is null)
        {
            return;
        }

        // A blank title is shown as the localized unnamed label so the confirmation sentence still
        // reads properly.
        var name = string.IsNullOrWhiteSpace(ViewModel.SelectedEntry.Title)
            ? Strings.Get("Common_Unnamed")
            : ViewModel.SelectedEntry.Title;

        if (await ConfirmDeleteAsync(Strings.Get("Dialog_DeleteEntryTypeLabel"), name))
        {
            await ViewModel.DeleteSelectedEntryAsync();
        }
    }

    private async Task PromptAndDeleteSelectedGroupAsync()
    {
        if (ViewModel.SelectedGroup is null)
        {
            return;
        }

        var name = ViewModel.SelectedGroup.Name;
        // The checkbox decides whether the group's entries are deleted along with it; its value is
        // only used when the user confirms.
        var (confirmed, includeEntries) = await ConfirmDeleteWithOptionAsync(
            Strings.Get("Dialog_DeleteGroupTypeLabel"),
            name,
            Strings.Get("Dialog_DeleteGroupAdditionalNote"),
            Strings.Get("Dialog_DeleteGroupIncludeEntriesCheckbox"),
            Strings.Get("Dialog_DeleteGroupEntriesWarningNote"));

        if (confirmed)
        {
            await ViewModel.DeleteSelectedGroupAsync(includeEntries);
        }
    }

    /// <summary>
    /// Shows a themed confirmation dialog. <paramref name="itemTypeLabel"/> and <paramref name="itemName"/>
    /// describe what would be deleted (e.g. "Entry / Side project"); <paramref name="additionalNote"/>
    /// renders as a second body paragraph for context such as entry counts.
    /// </summary>
    private async Task<bool> ConfirmDeleteAsync(string itemTypeLabel, string itemName, string? additionalNote = null)
    {
        // Passing a null option label means no checkbox is built, so the second tuple value is
        // always false here.
        var (confirmed, _) = await ConfirmDeleteWithOptionAsync(itemTypeLabel, itemName, additionalNote, null, null);
        return confirmed;
    }

    /// <summary>
    /// Like <see cref="ConfirmDeleteAsync(string, string, string?)"/> but adds an optional checkbox to the dialog.
    /// Used for the group deletion flow to optionally also delete entries inside the group.
    /// </summary>
    private async Task<(bool Confirmed, bool OptionChecked)> ConfirmDeleteWithOptionAsync(
        string itemTypeLabel,
        string itemName,
        string? additionalNote = null,
        string? optionLabel = null,
        string? checkedAdditionalNote = null)
    {
        // Stays null unless an option label is given; the result below treats a missing checkbox
        // as unchecked.
        CheckBox? checkBox = null;

        // The fixed width keeps long names wrapping inside the dialog instead of widening it.
        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 348,
        };

        panel.Children.Add(new TextBlock
        {
            Text = Strings.Format("Dialog_DeleteAreYouSure", itemTypeLabel, itemName),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        });

        if (!string.IsNullOrWhiteSpace(additionalNote))
        {
            panel.Children.Add(new TextBlock
            {
                Text = additionalNote,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.75,
                FontSize = 12,
            });
        }

        if (!string.IsNullOrWhiteSpace(optionLabel))
        {
            checkBox = new CheckBox
            {
                Content = optionLabel,
            };
            panel.Children.Add(checkBox);

            // The checked note is shown only while the checkbox is ticked.
            if (!string.IsNullOrWhiteSpace(checkedAdditionalNote))
            {
                var checkedNote = new TextBlock
                {
                    Text = checkedAdditionalNote,
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.75,
                    FontSize = 12,
                    Visibility = Visibility.Collapsed,
                };
                checkBox.Checked += (_, _) => checkedNote.Visibility = Visibility.Visible;
                checkBox.Unchecked += (_, _) => checkedNote.Visibility = Visibility.Collapsed;
                panel.Children.Add(checkedNote);
            }
        }

        var dialog = new ContentDialog
        {
            Title = Strings.Get("Dialog_ConfirmDeleteTitle"),
            Content = panel,
            PrimaryButtonText = Strings.Get("Common_Delete"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = CurrentDialogTheme,
        };

        _isDialogOpen = true;
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        finally
        {
            _isDialogOpen = false;
        }

        // Only the Delete button counts as confirmation; Cancel, Escape or closing all return
        // false for both values.
        return (result == ContentDialogResult.Primary, checkBox?.IsChecked == true);
    }

    private async Task<string?> PromptForGroupNameAsync(string title, string? initialValue)
    {
        // SelectionStart at the text length puts the caret after a prefilled name. Example: "Work"
        // gives 4, so typing appends.
        var box = new TextBox
        {
            Width = 320,
            Text = initialValue ?? string.Empty,
            PlaceholderText = Strings.Get("Dialog_CategoryNamePlaceholder"),
            SelectionStart = (initialValue ?? string.Empty).Length,
        };

        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = Strings.Get("Common_Ok"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = CurrentDialogTheme,
        };

        _isDialogOpen = true;
        ContentDialogResult result;
        try
        {
            result = await dialog.ShowAsync();
        }
        finally
        {
            _isDialogOpen = false;
        }
        // The raw text is returned without trimming; callers reject null and whitespace.
        return result == ContentDialogResult.Primary ? box.Text : null;
    }

    /// <summary>
    /// Each opening clears the search and rebuilds icons, swatches and colour inputs from the
    /// selected entry's current icon and colour.
    /// </summary>
    private void IconPickerFlyout_Opening(object sender, object e)
    {
        IconSearchBox.Text = string.Empty;
        PopulateIconCategories(string.Empty);
        PopulateColorSwatches();
        SyncIconColorInputs();
    }

    private void IconSearchBox_TextChanged(object sender, TextChangedEventArgs e) =>
        PopulateIconCategories(IconSearchBox.Text);

    /// <summary>
    /// Rebuilds the icon grid from scratch. An icon matches when the trimmed query appears,
    /// case-insensitively, in its display name, name or category; an empty query matches all icons.
    /// </summary>
    private void PopulateIconCategories(string query)
    {
        IconCategoriesPanel.Children.Clear();

        var trimmed = query.Trim();
        // The selected entry's icon name goes through IconCatalog.Resolve first, and the resolved
        // name is compared case-insensitively to mark the current icon.
        var currentName = IconCatalog.Resolve(ViewModel.SelectedEntryIconName).Name;

        var accentBrush = GetThemeBrush("AccentFillColorDefaultBrush");
        Brush buttonForeground = GetThemeBrush("PwTextPrimaryBrush");
        var categoryForeground = GetThemeBrush("PwTextSecondaryBrush");

        const int columns = 8;

        foreach (var category in IconCatalog.Categories)
        {
            var entriesInCategory = IconCatalog.All
                .Where(i => i.Category == category)
                .Where(i => string.IsNullOrEmpty(trimmed)
                    || i.DisplayName.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                    || i.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                    || i.Category.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Categories with no matching icons get neither a header nor a grid.
            if (entriesInCategory.Count == 0)
            {
                continue;
            }

            var header = new TextBlock
            {
                Text = category,
                FontSize = 11.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = categoryForeground,
                Margin = new Thickness(0, 4, 0, 0),
            };
            IconCategoriesPanel.Children.Add(header);

            var grid = new Grid
            {
                ColumnSpacing = 4,
                RowSpacing = 4,
            };

            for (var c = 0; c < columns; c++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }

            // Rows are rounded up so a partial last row still fits. Example: 11 icons over 8
            // columns gives ceil(1.375) = 2 rows, and icon 9 lands at row 9 / 8 = 1, column 9 % 8
            // = 1.
            var rowCount = (int)Math.Ceiling(entriesInCategory.Count / (double)columns);
            for (var r = 0; r < rowCount; r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            for (var i = 0; i < entriesInCategory.Count; i++)
            {
                var icon = entriesInCategory[i];
                var isSelected = string.Equals(icon.Name, currentName, StringComparison.OrdinalIgnoreCase);

                var iconView = new VaultIconView
                {
                    IconName = icon.Name,
                    IconColor = icon.DefaultColorHex,
                    Foreground = buttonForeground,
                    IconSize = 20,
                };

                var button = new Button
                {
                    Width = 40,
                    Height = 40,
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(isSelected ? 2 : 1),
                    Content = iconView,
                };

                if (isSelected)
                {
                    button.BorderBrush = accentBrush;
                }

                ToolTipService.SetToolTip(button, icon.DisplayName + " (" + icon.Name + ")");
                // The lambda captures this iteration's icon. A click rebuilds with the current
                // search text, so the filter survives the selection change.
                button.Click += (_, _) =>
                {
                    ViewModel.SetSelectedEntryIcon(icon.Name);
                    PopulateIconCategories(IconSearchBox.Text);
                    PopulateColorSwatches();
                    SyncIconColorInputs();
                };

                Grid.SetRow(button, i / columns);
                Grid.SetColumn(button, i % columns);
                grid.Children.Add(button);
            }

            IconCategoriesPanel.Children.Add(grid);
        }

        // Nothing was added for any category, so a single no-match message is shown instead.
        if (IconCategoriesPanel.Children.Count == 0)
        {
            IconCategoriesPanel.Children.Add(new TextBlock
            {
                Text = Strings.Get("Icons_NoMatches"),
                FontSize = 12,
                Foreground = categoryForeground,
                Margin = new Thickness(0, 8, 0, 8),
            });
        }
    }

    private void PopulateColorSwatches()
    {
        ColorSwatchesPanel.Children.Clear();

        // Normalizing before comparing lets the stored colour match a preset even if its form
        // differs from the preset's hex.
        var normalizedSelected = IconCatalog.NormalizeColorHex(ViewModel.SelectedEntryIconColor);

        Brush ringBrush = GetThemeBrush("PwTextPrimaryBrush");

        foreach (var preset in IconCatalog.ColorPresets)
        {
            var isSelected = string.Equals(normalizedSelected, preset.Hex, StringComparison.OrdinalIgnoreCase);
            var fillBrush = VaultIconView.ResolveBrush(preset.Hex);

            var swatch = new Button
            {
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(11),
                Background = fillBrush,
                BorderThickness = new Thickness(isSelected ? 2 : 1),
                BorderBrush = isSelected ? ringBrush : new SolidColorBrush(Windows.UI.Color.FromArgb(40, 128, 128, 128)),
            };

            ToolTipService.SetToolTip(swatch, preset.Name + " (" + preset.Hex + ")");
            // A click stores the preset hex, then redraws the swatches and updates the hex box and
            // picker so all three agree.
            swatch.Click += (_, _) =>
            {
                ViewModel.SetSelectedEntryIconColor(preset.Hex);
                PopulateColorSwatches();
                SyncIconColorInputs();
            };

            ColorSwatchesPanel.Children.Add(swatch);
        }
    }

    private void ResetIconColorButton_Click(object sender, RoutedEventArgs e)
    {
        // A null colour clears the custom choice; SyncIconColorInputs then empties the hex box and
        // leaves the picker as it was.
        ViewModel.SetSelectedEntryIconColor(null);
        PopulateColorSwatches();
        SyncIconColorInputs();
    }

    private void CustomColorHexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips text changes made by the code itself, which would otherwise loop back into the
        // picker and swatches.
        if (_syncingIconColor)
        {
            return;
        }

        var normalized = IconCatalog.NormalizeColorHex(CustomColorHexBox.Text);
        // Text that does not normalize, such as a half-typed value, is ignored until it becomes
        // valid.
        if (normalized is null)
        {
            return;
        }

        _syncingIconColor = true;
        try
        {
            ViewModel.SetSelectedEntryIconColor(normalized);
            PopulateColorSwatches();
            SyncColorPickerFromHex(normalized);
        }
        finally
        {
            _syncingIconColor = false;
        }
    }

    private void CustomColorPicker_ColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        if (_syncingIconColor)
        {
            return;
        }

        var color = args.NewColor;
        // Only red, green and blue are kept as two-digit uppercase hex, and alpha is dropped.
        // Example: R=255, G=128, B=0 gives "#FF8000".
        var hex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        // The guard stops the hex box's TextChanged, raised by the assignment below, from writing
        // the colour back to the picker.
        _syncingIconColor = true;
        try
        {
            ViewModel.SetSelectedEntryIconColor(hex);
            CustomColorHexBox.Text = hex;
            PopulateColorSwatches();
        }
        finally
        {
            _syncingIconColor = false;
        }
    }

    /// <summary>
    /// Pushes the view model's colour into the hex box and picker under the guard, so neither
    /// handler writes back into the view model.
    /// </summary>
    private void SyncIconColorInputs()
    {
        _syncingIconColor = true;
        try
        {
            var normalized = IconCatalog.NormalizeColorHex(ViewModel.SelectedEntryIconColor);
            CustomColorHexBox.Text = normalized ?? string.Empty;
            if (normalized is not null)
            {
                SyncColorPickerFromHex(normalized);
            }
        }
        finally
        {
            _syncingIconColor = false;
        }
    }

    /// <summary>
    /// Expects the normalized "#RRGGBB" form and reads three two-character slices. Example:
    /// "#FF8000" gives 255, 128, 0, shown fully opaque.
    /// </summary>
    private void SyncColorPickerFromHex(string normalizedHex)
    {
        var r = byte.Parse(normalizedHex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var g = byte.Parse(normalizedHex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var b = byte.Parse(normalizedHex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        CustomColorPicker.Color = Windows.UI.Color.FromArgb(255, r, g, b);
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        await _exportCoordinator.ExportAllAsync();
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // A desktop WinUI picker has to be tied to the window handle before it can be shown.
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.ViewMode = PickerViewMode.List;
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        picker.FileTypeFilter.Add(".csv");

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        // A cancelled picker returns null and ends the flow above, so only a chosen file reaches
        // the import.
        await ImportCsvFromFileAsync(file);
    }

    /// <summary>
    /// Loads the CSV at <paramref name="file"/>, lets the user map columns, then runs the
    /// import/merge flow for the resulting entries.
    /// </summary>
    private async Task ImportCsvFromFileAsync(StorageFile file)
    {
        CsvInspectionResult inspection;
        try
        {
            // Any read or parse failure is shown to the user with its message and stops the
            // import.
            inspection = await ViewModel.InspectCsvFileAsync(file.Path);
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_FileReadErrorTitle"), Strings.Format("Dialog_FileReadErrorMessage", ex.Message));
            return;
        }

        if (inspection.AllRows.Count == 0)
        {
            await ShowInfoDialogAsync(Strings.Get("Csv_DialogTitle"), Strings.Get("Csv_NoDataRowsError"));
            return;
        }

        // Null means the user cancelled the column-mapping dialog.
        var mapping = await CsvImportDialog.ShowAsync(inspection, ViewModel, RootGrid.XamlRoot, CurrentDialogTheme);
        if (mapping is null)
        {
            return;
        }

        // Builds the incoming entries from the inspected rows using the chosen column mapping.
        var incoming = ViewModel.BuildVaultFromCsv(inspection, mapping);

        // Entries built from the mapping can still be empty, so the analysed incoming count is
        // checked before asking the user.
        var analysis = ViewModel.AnalyzeImport(incoming, true);
        if (analysis.TotalIncomingEntries == 0)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_ImportTitle"), Strings.Get("Dialog_ImportNoEntries"));
            return;
        }

        // The summary dialog returns the user's choice for applying the import, or null when they
        // back out.
        var resolution = await PromptImportSummaryAsync(analysis);
        if (resolution is null)
        {
            return;
        }

        try
        {
            // The list selection and right pane are only refreshed after a successful apply; a
            // failure shows the error and leaves them untouched.
            var result = await ViewModel.ApplyImportAsync(analysis, resolution.Value);
            SyncEntriesListSelection();
            UpdateRightPaneVisibility();
            NotifyImportOutcome(result, "Notify_CsvImportSuccess", "Dialog_ImportTitle");
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_ImportErrorTitle"), Strings.Format("Dialog_ImportSaveFailed", ex.Message));
        }
    }

    private async void EntryQrExportButton_Click(object sender, RoutedEventArgs e)
    {
        await ExportSelectedEntryQrAsync();
    }

    /// <summary>
    /// Builds a single-entry, single-group export of the selected entry, renders it as a QR PNG and
    /// saves it where the user picks. Rendering happens before the save picker, so no file is asked
    /// for when the payload cannot be encoded.
    /// </summary>
    private async Task ExportSelectedEntryQrAsync()
    {
        var entry = ViewModel.SelectedEntry;
        if (entry is null)
        {
            return;
        }

        // A blank password is rejected before the reprompt, so the user is not asked for the
        // master password for nothing.
        if (string.IsNullOrWhiteSpace(entry.Password))
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_QrExportTitle"), Strings.Get("Dialog_QrExportEmptyPassword"));
            return;
        }

        if (entry.RequireMasterPasswordReprompt)
        {
            if (!await ConfirmMasterPasswordAsync(
                    Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                    Strings.Format("Dialog_RepromptExportQr", entry.Title)))
            {
                return;
            }
        }

        string json;
        byte[] qrBytes;
        try
        {
            json = await ViewModel.BuildSelectedEntryQrPayloadAsync();
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_QrExportTitle"), Strings.Format("Dialog_QrExportFailed", ex.Message));
            return;
        }

        try
        {
            qrBytes = ViewModel.GenerateQrPng(json);
        }
        catch (QRCoder.Exceptions.DataTooLongException)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_QrExportTitle"), Strings.Get("Dialog_QrExportTooLarge"));
            return;
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_QrExportTitle"), Strings.Format("Dialog_QrExportFailed", ex.Message));
            return;
        }

        var picker = new FileSavePicker();
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
        // Blank titles fall back to the unnamed label, other titles are trimmed, and characters that
        // a file name can't hold become '-'. Example: title " Bank/Web " suggests "Talvino-Bank-Web-"
        // followed by today's date as yyyy-MM-dd.
        var safeTitle = SanitizeFileName(string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_Unnamed") : entry.Title);
        picker.SuggestedFileName = $"Talvino-{safeTitle}-{DateTime.Now:yyyy-MM-dd}";
        picker.FileTypeChoices.Add(Strings.Get("Dialog_PngImageFilter"), new List<string> { ".png" });

        var file = await picker.PickSaveFileAsync();
        if (file is null)
        {
            return;
        }

        try
        {
            // Writes the PNG bytes produced earlier; a write failure goes to a dialog rather than
            // the status line.
            await FileIO.WriteBytesAsync(file, qrBytes);
            ViewModel.StatusMessage = Strings.Format("Status_QrExported", file.Name);
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_QrExportTitle"), Strings.Format("Dialog_QrExportFailed", ex.Message));
        }
    }

    private async void ImportQrButton_Click(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.ViewMode = PickerViewMode.List;
        // Offers common raster image types starting in the Pictures library.
        picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".bmp");

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        await ImportQrFromFileAsync(file);
    }
}
