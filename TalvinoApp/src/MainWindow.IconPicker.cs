/*
 * Shows a searchable icon picker dialog and returns the chosen icon name. The buildCategories
 * lambda rebuilds the whole list whenever the search text changes. It groups IconCatalog.All by
 * IconCatalog.Categories into seven-column grids and skips categories with no matches. Clicking an
 * icon stores its name in the captured selectedIcon and hides the dialog, so ShowAsync returns
 * with that name. The primary Clear button returns an empty string, and Cancel returns currentIcon
 * unchanged.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Talvino.App.Controls;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace Talvino.App;

public sealed partial class MainWindow
{
    private async Task<string?> ShowIconPickerAsync(string? currentIcon)
    {
        var selectedIcon = currentIcon;
        var secondaryTextBrush = GetThemeBrush("PwTextSecondaryBrush");
        var primaryTextBrush = GetThemeBrush("PwTextPrimaryBrush");
        var accentBrush = GetThemeBrush("AccentFillColorDefaultBrush");
        // Declared before the lambdas so the icon click handlers can hide it; it is assigned
        // before any button can be clicked.
        ContentDialog? dialog = null;
        var searchBox = new TextBox
        {
            PlaceholderText = Strings.Get("Icons_SearchPlaceholder"),
            Header = Strings.Get("Icons_SearchHeader")
        };

        var categoriesPanel = new StackPanel { Spacing = 10 };
        var buildCategories = (string query) =>
        {
            categoriesPanel.Children.Clear();
            // An empty or whitespace-only query shows every icon; otherwise an icon matches when
            // its display name, name or category contains the trimmed text, ignoring case.
            var trimmed = query.Trim();
            foreach (var iconCategory in IconCatalog.Categories)
            {
                var visible = IconCatalog.All
                    .Where(i => i.Category == iconCategory && (
                        string.IsNullOrEmpty(trimmed)
                        || i.DisplayName.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                        || i.Name.Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                        || i.Category.Contains(trimmed, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                if (visible.Count == 0) continue;

                categoriesPanel.Children.Add(new TextBlock
                {
                    Text = iconCategory,
                    FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = secondaryTextBrush,
                    Margin = new Thickness(0, 4, 0, 0)
                });

                var iconGrid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
                const int columns = 7;
                for (var col = 0; col < columns; col++)
                    iconGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // Rows round up: for example, 15 icons need ceil(15 / 7.0) = 3 rows, and icon
                // index 9 lands in row 9 / 7 = 1, column 9 % 7 = 2.
                var rows = (int)Math.Ceiling(visible.Count / (double)columns);
                for (var row = 0; row < rows; row++)
                    iconGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                for (var i = 0; i < visible.Count; i++)
                {
                    var captured = visible[i];
                    // The current selection gets a 2-pixel accent border so it stands out; other
                    // icons keep a 1-pixel border.
                    var isSelected = string.Equals(captured.Name, selectedIcon, StringComparison.OrdinalIgnoreCase);
                    var button = new Button
                    {
                        Width = 42,
                        Height = 42,
                        Padding = new Thickness(0),
                        CornerRadius = new CornerRadius(8),
                        BorderThickness = new Thickness(isSelected ? 2 : 1),
                        Content = new VaultIconView
                        {
                            IconName = captured.Name,
                            IconColor = captured.DefaultColorHex,
                            Foreground = primaryTextBrush,
                            IconSize = 20
                        }
                    };
                    if (isSelected)
                        button.BorderBrush = accentBrush;
                    ToolTipService.SetToolTip(button, $"{captured.DisplayName} ({captured.Name})");
                    button.Click += (_, _) =>
                    {
                        selectedIcon = captured.Name;
                        // Hide ends ShowAsync without a primary result, so the method falls
                        // through and returns the name just stored.
                        dialog?.Hide();
                    };
                    Grid.SetRow(button, i / columns);
                    Grid.SetColumn(button, i % columns);
                    iconGrid.Children.Add(button);
                }

                categoriesPanel.Children.Add(iconGrid);
            }
            // No children means no category had a match, so a message is shown instead of an empty
            // list.
            if (categoriesPanel.Children.Count == 0)
                categoriesPanel.Children.Add(new TextBlock
                {
                    Text = Strings.Get("Icons_NoMatches"),
                    FontSize = 12,
                    Foreground = secondaryTextBrush,
                    Margin = new Thickness(0, 8, 0, 8)
                });
        };
        buildCategories(string.Empty);

        // Each rebuild reads selectedIcon at that moment, so the highlight follows the latest
        // value.
        searchBox.TextChanged += (_, _) => buildCategories(searchBox.Text);

        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 420,
            Padding = new Thickness(0, 0, 12, 0),
            Content = categoriesPanel
        };

        var panel = new StackPanel { Spacing = 12, MinWidth = 480 };
        panel.Children.Add(searchBox);
        panel.Children.Add(scroll);

        dialog = new ContentDialog
        {
            Title = Strings.Get("Icons_PickerTitle"),
            Content = panel,
            CloseButtonText = Strings.Get("Common_Cancel"),
            PrimaryButtonText = Strings.Get("Common_Clear"),
            XamlRoot = this.RootGrid.XamlRoot,
            RequestedTheme = this.CurrentDialogTheme
        };

        // Only the primary (Clear) button yields an empty string; closing by Cancel or by an icon
        // click returns selectedIcon.
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            return string.Empty;
        return selectedIcon;
    }
}
