/*
 * Connects the sidebar, search box and entry editor controls to the view model with bindings built
 * in code, so they follow its live changes. ApplyLayoutBindings creates every binding through
 * OneWay or TwoWay, and both use ViewModel as the source at the moment each binding is made, so
 * ViewModel must be set before it runs. Sidebar state and counts flow one way, with boolean filter
 * flags turned into visibility by BoolToVisibilityConverter. The search box and editor fields bind
 * two way, so user edits are written back into the view model.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Talvino.App.ViewModels;
using Talvino.Core.Models;
using System;
using System.IO;
using System.Text.Json;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    // Sidebar
    private readonly ListView categoryListView = new ListView();
    private readonly Border favoritesFilterHighlight = new Border();
    private readonly Border favoritesFilterIndicator = new Border();
    private readonly TextBlock favoritesCountBadgeText = new TextBlock();
    private readonly Border allFilterHighlight = new Border();
    private readonly Border allFilterIndicator = new Border();
    private readonly TextBlock allEntriesCountText = new TextBlock();

    // Entry list header
    private readonly TextBox searchTextBox = new TextBox();

    // Entry editor
    private readonly ComboBox entryGroupComboBox = new ComboBox();
    private readonly TextBox entryNotesTextBox = new TextBox();
    private readonly TextBox entryUrlTextBox = new TextBox();
    private readonly TextBox entryUsernameTextBox = new TextBox();
    private readonly TextBox entryTitleTextBox = new TextBox();

    private void ApplyLayoutBindings()
    {
        var visibilityConverter = new BoolToVisibilityConverter();

        categoryListView.SetBinding(ItemsControl.ItemsSourceProperty, OneWay(nameof(MainViewModel.CategoryItems)));

        // Highlight and indicator share the same flag and converter, so they always appear and
        // disappear together; the all-entries pair below follows the same pattern.
        favoritesFilterHighlight.SetBinding(UIElement.VisibilityProperty, OneWay(nameof(MainViewModel.IsFavoritesFilterActive), visibilityConverter));
        favoritesFilterIndicator.SetBinding(UIElement.VisibilityProperty, OneWay(nameof(MainViewModel.IsFavoritesFilterActive), visibilityConverter));
        favoritesCountBadgeText.SetBinding(TextBlock.TextProperty, OneWay(nameof(MainViewModel.FavoritesCountBadgeText)));

        allFilterHighlight.SetBinding(UIElement.VisibilityProperty, OneWay(nameof(MainViewModel.IsAllFilterActive), visibilityConverter));
        allFilterIndicator.SetBinding(UIElement.VisibilityProperty, OneWay(nameof(MainViewModel.IsAllFilterActive), visibilityConverter));
        allEntriesCountText.SetBinding(TextBlock.TextProperty, OneWay(nameof(MainViewModel.AllEntriesCountText)));

        searchTextBox.SetBinding(TextBox.TextProperty, TwoWay(nameof(MainViewModel.SearchQuery)));

        // Paths go through SelectedEntry, so when the view model reports a new selection, every
        // editor field switches to that entry and later edits land on it.
        entryGroupComboBox.SetBinding(Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedValueProperty, TwoWay("SelectedEntry.GroupId"));
        entryNotesTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Notes"));
        entryUrlTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Url"));
        entryUsernameTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Username"));
        entryTitleTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Title"));
    }

    private Binding OneWay(string path, IValueConverter converter = null)
    {
        return new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
            Converter = converter
        };
    }

    private Binding TwoWay(string path)
    {
        return new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath(path),
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        };
    }
}
