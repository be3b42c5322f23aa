/*
 * Builds and shows modal dialogs in code from the main window: removing the duress password after
 * the current master password is checked, editing the selected entry's auto-type settings, picking
 * a category icon from a searchable grid, and a plain message box. Each dialog is attached to
 * RootGrid's or the window content's XamlRoot and uses CurrentDialogTheme. The three editing
 * dialogs share the _isDialogOpen flag. Each returns at once when the flag is set, sets it while
 * its dialog is up, and clears it in a finally block. Changes reach the view model only after the
 * user confirms or picks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Talvino.App.Controls;
using Talvino.App.Services;
using Talvino.Core.Services;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    #region Duress Password

    /// <summary>
    /// Being async void, callers cannot await this method, and an exception thrown after an await
    /// is raised on the synchronization context rather than returned to a caller.
    /// </summary>
    private async void HandleRemoveDuressFromSettingsAsync()
    {
        // No dialog appears when another dialog is open, the vault is locked or there is no duress
        // password to remove.
        if (_isDialogOpen || !ViewModel.IsUnlocked || !ViewModel.HasDuressPasswordConfigured)
        {
            return;
        }

        // The flag is set before any await, so a second call made while this dialog is up sees it
        // and returns.
        _isDialogOpen = true;
        try
        {
            var currentPasswordBox = new PasswordBox
            {
                Header = Strings.Get("MasterPwd_CurrentHeader"),
                PlaceholderText = Strings.Get("Unlock_MasterPasswordPlaceholder")
            };
            // The error bar starts hidden and is opened only after a failed attempt. It cannot be
            // closed, so the last failure stays visible when the dialog is shown again.
            var error = new InfoBar
            {
                Severity = InfoBarSeverity.Error,
                IsOpen = false,
                IsClosable = false
            };
            var content = new StackPanel
            {
                Spacing = 10,
                MinWidth = 360
            };
            content.Children.Add(new TextBlock
            {
                Text = Strings.Get("Duress_RemoveWarning"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetThemeBrush("PwTextSecondaryBrush")
            });
            content.Children.Add(currentPasswordBox);
            content.Children.Add(error);

            // The dialog is built once and reused on each retry, so the typed password and the
            // error message carry over between attempts.
            var dialog = new ContentDialog
            {
                Title = Strings.Get("Duress_RemoveTitle"),
                Content = content,
                PrimaryButtonText = Strings.Get("Common_Remove"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            // Each pass shows the dialog. Cancel ends the method. Remove asks the view model to
            // check the password and remove the duress password. On failure the same dialog is
            // shown again with the error. For example, a wrong password gives success false, the
            // message appears, and the loop reopens the dialog.
            while (true)
            {
                var dialogResult = await dialog.ShowAsync();
                if (dialogResult != ContentDialogResult.Primary)
                {
                    return;
                }

                // ShowAsync has already returned here, so the dialog is closed while the view
                // model does its work.
                var (success, errorMessage) = await ViewModel.RemoveDuressPasswordAsync(currentPasswordBox.Password);
                if (!success)
                {
                    // A generic localized message is used when the view model gives no reason.
                    error.Message = errorMessage ?? Strings.Get("Duress_RemoveFailed");
                    error.IsOpen = true;
                    continue;
                }

                // The panel is given the state read back from the view model rather than an
                // assumed false.
                SettingsPanel.LoadDuressState(ViewModel.HasDuressPasswordConfigured);
                return;
            }
        }
        finally
        {
            // Runs on every exit, including cancel, success and exceptions, so later dialogs are
            // not blocked.
            _isDialogOpen = false;
        }
    }
    #endregion

    #region Entry AutoType

    /// <summary>
    /// The fields start from the selected entry's current values. A null sequence or window pattern
    /// is shown as an empty box.
    /// </summary>
    private async Task ShowEntryAutoTypeSettingsAsync()
    {
        if (_isDialogOpen || ViewModel.SelectedEntry == null)
        {
            return;
        }

        var selected = ViewModel.SelectedEntry;
        var enableCheck = new CheckBox
        {
            Content = Strings.Get("Entry_EnableAutoTypeForEntry"),
            IsChecked = selected.AutoTypeEnabled
        };
        // The placeholder is only a hint. An empty box is passed on as an empty string.
        var sequenceBox = new TextBox
        {
            Header = Strings.Get("Entry_AutoTypeCustomSeqHeader"),
            PlaceholderText = "{USERNAME}{TAB}{PASSWORD}{ENTER}",
            Text = selected.AutoTypeSequence ?? string.Empty
        };
        var windowPatternBox = new TextBox
        {
            Header = Strings.Get("Entry_AutoTypeWindowPatternHeader"),
            PlaceholderText = Strings.Get("Entry_AutoTypeWindowPatternPlaceholder"),
            Text = selected.AutoTypeWindowTitlePattern ?? string.Empty
        };
        var helpText = new TextBlock
        {
            Text = Strings.Get("Entry_AutoTypeTokensHint"),
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Foreground = GetThemeBrush("PwTextSecondaryBrush")
        };

        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 420
        };
        panel.Children.Add(enableCheck);
        panel.Children.Add(sequenceBox);
        panel.Children.Add(windowPatternBox);
        panel.Children.Add(helpText);

        // The title falls back to the localized "untitled" text when the entry's title is null or
        // whitespace.
        var dialog = new ContentDialog
        {
            Title = Strings.Format(
                "Entry_AutoTypeDialogTitleFormat",
                string.IsNullOrWhiteSpace(selected.Title) ? Strings.Get("Common_Untitled") : selected.Title),
            Content = panel,
            PrimaryButtonText = Strings.Get("Common_Save"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = CurrentDialogTheme
        };

        // Nothing between the guard and this line awaits, so no other dialog can open in between.
        _isDialogOpen = true;
        try
        {
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            // IsChecked is a nullable bool, and comparing it with true turns both unchecked and
            // indeterminate (null) into false. Both texts are passed as typed, without trimming.
            ViewModel.UpdateSelectedEntryAutoType(
                enableCheck.IsChecked == true,
                sequenceBox.Text,
                windowPatternBox.Text);
        }
        finally
        {
            _isDialogOpen = false;
        }
    }
    #endregion

    #region Category Icon

    /// <summary>
    /// Tapping a tile picks that icon and closes the dialog. Cancel closes it with the current icon
    /// kept.
    /// </summary>
    private async Task ShowCategoryIconPickerAsync(CategoryItemViewModel category)
    {
        if (_isDialogOpen)
        {
            return;
        }

        // Starts at the category's current icon and is captured by the local handlers. A tap
        // overwrites it, and after the dialog closes it is compared with the current icon to
        // decide whether to save.
        var selectedIcon = category.IconName;
        // Declared before the handlers so OnIconTapped can capture it. It is assigned before the
        // dialog is shown, and the null-conditional call covers the earlier window.
        ContentDialog? dialog = null;
        _isDialogOpen = true;
        try
        {
            var categoriesPanel = new StackPanel
            {
                Spacing = 8,
                Padding = new Thickness(0, 0, 8, 0)
            };

            // Each brush is looked up once and shared by every rebuild of the grid.
            var primaryTextBrush = GetThemeBrush("PwTextPrimaryBrush");
            var secondaryTextBrush = GetThemeBrush("PwTextSecondaryBrush");
            var accentBrush = GetThemeBrush("AccentFillColorDefaultBrush");

            var searchBox = new TextBox
            {
                PlaceholderText = Strings.Get("Entry_SearchIconPlaceholder"),
                CornerRadius = new CornerRadius(8)
            };
            searchBox.TextChanged += OnSearchChanged;

            // Clears and rebuilds every group on each search change. The filter is trimmed and
            // matched as a case-insensitive substring. For example, " key " becomes "key" and
            // matches "KeyRound". A group with no match is left out, header included.
            void RebuildIconGrid(string filter)
            {
                categoriesPanel.Children.Clear();
                var normalized = (filter ?? string.Empty).Trim();
                foreach (var group in IconCatalog.Categories.Select(category =>
                    (Category: category, Icons: IconCatalog.All.Where(i => i.Category == category).Select(i => i.Name).ToArray())))
                {
                    // An empty filter uses the group's own array without copying it.
                    var iconNames = normalized.Length == 0
                        ? group.Icons
                        : group.Icons.Where(name => name.Contains(normalized, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (iconNames.Length == 0)
                    {
                        continue;
                    }

                    categoriesPanel.Children.Add(new TextBlock
                    {
                        Text = group.Category,
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
                        Foreground = secondaryTextBrush
                    });

                    // Six 44-pixel tiles a row, 8 pixels apart.
                    var grid = new VariableSizedWrapGrid
                    {
                        Orientation = Orientation.Horizontal,
                        MaximumRowsOrColumns = 6,
                        ItemWidth = 52,
                        ItemHeight = 52
                    };

                    foreach (var iconName in iconNames)
                    {
                        // The currently chosen icon gets a 2-pixel accent border, and every other
                        // tile gets a 1-pixel secondary border.
                        var isSelected = string.Equals(selectedIcon, iconName, StringComparison.OrdinalIgnoreCase);
                        // Tag carries the icon name for the tap handler. VaultIconView draws the
                        // name's icon from the icon catalog, as the entry icon picker does.
                        var tile = new Border
                        {
                            Width = 44,
                            Height = 44,
                            CornerRadius = new CornerRadius(8),
                            BorderThickness = new Thickness(isSelected ? 2 : 1),
                            BorderBrush = isSelected ? accentBrush : secondaryTextBrush,
                            Tag = iconName,
                            Child = new VaultIconView
                            {
                                IconName = iconName,
                                Foreground = primaryTextBrush,
                                IconSize = 22
                            }
                        };
                        ToolTipService.SetToolTip(tile, iconName);
                        tile.Tapped += OnIconTapped;
                        grid.Children.Add(tile);
                    }

                    categoriesPanel.Children.Add(grid);
                }
            }

            void OnSearchChanged(object sender, TextChangedEventArgs args)
            {
                RebuildIconGrid(searchBox.Text);
            }

            void OnIconTapped(object sender, TappedRoutedEventArgs args)
            {
                // Taps that do not come from a Border tagged with a string are ignored.
                if (sender is not Border border || border.Tag is not string iconName)
                {
                    return;
                }

                selectedIcon = iconName;
                // Hide makes ShowAsync return just as Cancel does. The comparison after the dialog
                // tells a pick apart from a cancel.
                dialog?.Hide();
            }

            // The first fill uses an empty filter, so every group is shown.
            RebuildIconGrid(string.Empty);

            // Height is capped at 360 so long lists scroll. Horizontal scrolling is disabled, so
            // the six-column grids lay out within the 348-wide panel.
            var scrollViewer = new ScrollViewer
            {
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = categoriesPanel
            };

            var panel = new StackPanel
            {
                Width = 348,
                Spacing = 10
            };
            panel.Children.Add(searchBox);
            panel.Children.Add(scrollViewer);

            dialog = new ContentDialog
            {
                Title = Strings.Get("Nav_ChangeCategoryIcon"),
                Content = panel,
                CloseButtonText = Strings.Get("Common_Cancel"),
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            // The dialog result is not used, because both a tap and Cancel end up here.
            await dialog.ShowAsync();

            // Saves only a non-blank name that differs, ignoring case, from the current icon.
            // After Cancel, or after tapping the icon already in use, nothing is saved.
            if (!string.IsNullOrWhiteSpace(selectedIcon) && !string.Equals(selectedIcon, category.IconName, StringComparison.OrdinalIgnoreCase))
            {
                await ViewModel.SetCategoryIconAsync(category.Id, selectedIcon);
            }
        }
        finally
        {
            _isDialogOpen = false;
        }
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Shows a single dismiss button and neither checks nor sets _isDialogOpen.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = Strings.Get("Common_Ok"),
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = CurrentDialogTheme
        };

        await dialog.ShowAsync();
    }
    #endregion
}
