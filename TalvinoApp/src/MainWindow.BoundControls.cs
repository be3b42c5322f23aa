/*
 * Builds parts of the main window in code and ties each one to a property of the window's
 * ViewModel, so the view model alone decides what shows. Every control goes through
 * ViewModelBinding, which defaults to one-way bindings. Boolean flags turn into Visible or
 * Collapsed through one shared converter. The group picker is the only control here that writes
 * back to the view model.
 */
using System;
using System.IO;
using System.Media;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.Web.WebView2.Core;
using Talvino.App.Controls;
using Talvino.App.Services;
using Talvino.App.ViewModels;
using Talvino.Core.Models;
using Talvino.Core.Services;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    private InfoBar CreateSharewareBanner()
    {
        var banner = new InfoBar();
        banner.SetBinding(InfoBar.IsOpenProperty, ViewModelBinding(nameof(MainViewModel.ShowSharewareBanner)));
        // IsOpen and Visibility follow the same flag, so a closed banner is also collapsed and
        // takes no layout space.
        banner.SetBinding(UIElement.VisibilityProperty, ViewModelBinding(nameof(MainViewModel.ShowSharewareBanner), BoolToVisibility));
        banner.SetBinding(InfoBar.TitleProperty, ViewModelBinding(nameof(MainViewModel.SharewareBannerTitle)));
        banner.SetBinding(InfoBar.MessageProperty, ViewModelBinding(nameof(MainViewModel.SharewareBannerMessage)));
        return banner;
    }

    private Border CreateStatusMessageBorder()
    {
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, ViewModelBinding(nameof(MainViewModel.StatusMessage)));

        var border = new Border { Child = text };
        border.SetBinding(UIElement.VisibilityProperty, ViewModelBinding(nameof(MainViewModel.HasStatusMessage), BoolToVisibility));
        return border;
    }

    private ComboBox CreateGroupComboBox()
    {
        var comboBox = new ComboBox();
        // OneTime reads GroupOptions once, when the binding first resolves, so a later replaced
        // collection is not picked up.
        comboBox.SetBinding(ItemsControl.ItemsSourceProperty, ViewModelBinding(nameof(MainViewModel.GroupOptions), mode: BindingMode.OneTime));
        // TwoWay pushes the picked value into the GroupId of whatever entry SelectedEntry holds at
        // that moment.
        comboBox.SetBinding(Microsoft.UI.Xaml.Controls.Primitives.Selector.SelectedValueProperty, ViewModelBinding("SelectedEntry.GroupId", mode: BindingMode.TwoWay));
        return comboBox;
    }

    private StackPanel CreateUsernamePanel()
    {
        var panel = new StackPanel();
        panel.SetBinding(UIElement.VisibilityProperty, ViewModelBinding(nameof(MainViewModel.ShowUsernameField), BoolToVisibility));
        return panel;
    }

    private StackPanel CreatePasswordPanel()
    {
        var panel = new StackPanel();
        panel.SetBinding(UIElement.VisibilityProperty, ViewModelBinding(nameof(MainViewModel.ShowPasswordField), BoolToVisibility));
        return panel;
    }

    private Border CreatePasswordHistoryBorder()
    {
        var border = new Border();
        border.SetBinding(UIElement.VisibilityProperty, ViewModelBinding(nameof(MainViewModel.ShowPasswordHistoryPanel), BoolToVisibility));
        return border;
    }

    /// <summary>
    /// ViewModel is read once, when the binding is created, so it must already be assigned before
    /// any Create method runs.
    /// </summary>
    private Binding ViewModelBinding(string path, IValueConverter converter = null, BindingMode mode = BindingMode.OneWay) =>
        new Binding
        {
            Source = ViewModel,
            Path = new PropertyPath(path),
            Mode = mode,
            Converter = converter
        };
}
