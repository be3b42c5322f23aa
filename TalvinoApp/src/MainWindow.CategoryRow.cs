/*
 * Builds a category's sidebar row in code and keeps it in step with the category's view model. The
 * row layers a selection background, an indicator and a three-column content grid. A local Apply
 * function copies view-model properties onto those elements: either the one named property, or all
 * of them when the name is null or empty. The PropertyChanged subscription made at creation is
 * dropped on Unloaded and restored on Loaded with a full refresh, and a flag stops it being added
 * twice.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Controls;
using Talvino.App.ViewModels;
using System.ComponentModel;
using WinRT.Interop;
namespace Talvino.App;
public sealed partial class MainWindow : Window
{
    // Sidebar row for a category: selection highlight, icon, name and entry count.
    private static Grid CreateCategoryItemView(CategoryItemViewModel category)
    {
        var selectionBackground = new Border();
        var selectionIndicator = new Border();
        var icon = new VaultIconView();
        var nameText = new TextBlock();
        var entryCountText = new TextBlock();

        var content = new Grid();
        // The icon and count columns size to their content while the name column takes the
        // remaining width, so a long name shrinks instead of pushing the count out.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(nameText, 1);
        Grid.SetColumn(entryCountText, 2);
        content.Children.Add(icon);
        content.Children.Add(nameText);
        content.Children.Add(entryCountText);

        var root = new Grid { DataContext = category };
        // Later children draw on top, so this order puts the content above the highlight borders.
        root.Children.Add(selectionBackground);
        root.Children.Add(selectionIndicator);
        root.Children.Add(content);

        void Apply(string propertyName)
        {
            // A null or empty property name means every property may have changed, so each branch
            // runs.
            bool all = string.IsNullOrEmpty(propertyName);
            if (all || propertyName == nameof(CategoryItemViewModel.IsSelected))
            {
                var visibility = category.IsSelected ? Visibility.Visible : Visibility.Collapsed;
                selectionBackground.Visibility = visibility;
                selectionIndicator.Visibility = visibility;
            }
            if (all || propertyName == nameof(CategoryItemViewModel.SidebarContentHorizontalAlignment))
            {
                content.HorizontalAlignment = category.SidebarContentHorizontalAlignment;
            }
            if (all || propertyName == nameof(CategoryItemViewModel.IconName))
            {
                icon.IconName = category.IconName;
            }
            if (all || propertyName == nameof(CategoryItemViewModel.Name))
            {
                nameText.Text = category.Name ?? string.Empty;
            }
            // With the sidebar collapsed, the name and count are hidden and only the icon remains.
            if (all || propertyName == nameof(CategoryItemViewModel.IsSidebarExpanded))
            {
                var visibility = category.IsSidebarExpanded ? Visibility.Visible : Visibility.Collapsed;
                nameText.Visibility = visibility;
                entryCountText.Visibility = visibility;
            }
            if (all || propertyName == nameof(CategoryItemViewModel.EntryCountText))
            {
                entryCountText.Text = category.EntryCountText ?? string.Empty;
            }
        }

        PropertyChangedEventHandler handler = (_, e) => Apply(e.PropertyName);
        // This starts true because the subscription happens right below, so the first Loaded does
        // not subscribe a second time.
        bool listening = true;
        category.PropertyChanged += handler;
        root.Loaded += (_, _) =>
        {
            if (!listening)
            {
                listening = true;
                category.PropertyChanged += handler;
                // A full refresh picks up any changes made while the row was unloaded and not
                // listening.
                Apply(null);
            }
        };
        root.Unloaded += (_, _) =>
        {
            if (listening)
            {
                listening = false;
                // This removes the category's reference to the handler, which captures this row's
                // elements.
                category.PropertyChanged -= handler;
            }
        };

        // Fills the row with current values before it is ever loaded.
        Apply(null);
        return root;
    }
}
