/*
 * Wires the main window to an export coordinator and builds the controls for one custom field row.
 * A private adapter lets the export code read the window handle and XAML root and call the
 * window's password confirmation, notice and dialog methods. It does this without reaching into
 * the window itself. Each row control is bound directly to one field view model, and paired
 * controls appear or collapse as that model's boolean flags change.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Services;
using Talvino.App.ViewModels;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// 15000 milliseconds, that is 15 seconds.
    /// </summary>
    private const int BeyondCompareImportTimeoutMilliseconds = 15000;
    private static readonly string[] EmptyPatternGlyphs = ["\uE8D7", "\uE72E", "\uEA18", "\uE8B7"];

    /// <summary>
    /// Converts an absolute file system path to a URI string.
    /// </summary>
    private static string FilePathToUri(string filePath)
    {
        try
        {
            return new Uri(filePath).AbsoluteUri;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The adapter reads this on each access, so it always sees the handle's current value.
    /// </summary>
    private IntPtr _hwnd;
    private readonly VaultManager _vault;
    private long _autoLockTimerToken;
    private NotificationManager? _notifications;
    private readonly AppSettingsService _settingsService = new(null, WindowsHelloService.ProtectBytes, WindowsHelloService.UnprotectBytes);
    private AppSettings _appSettings;
    /// <summary>Set while one of the window's ContentDialogs is open, so a second one is refused.</summary>
    private bool _isDialogOpen;

    private VaultExportCoordinator? _exportCoordinator;
    private BeyondCompareImportCoordinator? _beyondCompareImportCoordinator;
    private PresentationFilterCoordinator? _presentationFilterCoordinator;
    /// <summary>
    /// Throws InvalidOperationException on any access made while the coordinator field is still
    /// null.
    /// </summary>
    private PresentationFilterCoordinator PresentationFilter =>
        _presentationFilterCoordinator ?? throw new InvalidOperationException(
            "Presentation coordinator is not initialized for this window.");

    /// <summary>
    /// Passes each interface member straight to the owning window's private members. Each property
    /// is read from RootGrid at call time, so XamlRoot stays null until the grid is in the visual
    /// tree.
    /// </summary>
    private sealed class ExportHostAdapter : IVaultExportHost
    {
        private readonly MainWindow _owner;

        public ExportHostAdapter(MainWindow owner) => _owner = owner;

        public IntPtr WindowHandle => _owner._hwnd;
        public FrameworkElement DialogThemeSource => _owner.RootGrid;
        public XamlRoot XamlRoot => _owner.RootGrid.XamlRoot;

        public Task<bool> ConfirmMasterPasswordAsync(string title, string message)
            => _owner.ConfirmMasterPasswordAsync(title, message);

        /// <summary>
        /// The notice closes after the window's default time, which the interface does not expose.
        /// </summary>
        public void ShowNotification(string message, InfoBarSeverity severity, string title = "")
            => _owner.ShowNotification(message, severity, title);

        public Task ShowInfoDialogAsync(string title, string message)
            => _owner.ShowInfoDialogAsync(title, message);
    }

    /// <summary>
    /// Builds the row shown for one custom field: a name button or name editor,
    /// the plain or masked value, and the reveal and hide toggle buttons.
    /// </summary>
    private static StackPanel BuildCustomFieldRow(CustomFieldItemViewModel field)
    {
        // Every binding in the row names the field as its explicit Source, so the bindings work
        // whatever DataContext the row ends up with.
        var nameLabel = new TextBlock();
        nameLabel.SetBinding(TextBlock.TextProperty, BindTo(field, nameof(CustomFieldItemViewModel.Name)));

        var nameButton = new Button { Content = nameLabel, Tag = field };
        // The name button shows while IsDisplayName is true and the editor shows while
        // IsEditingName is true. Whether both can show at once depends only on the view model.
        nameButton.SetBinding(UIElement.VisibilityProperty, BindVisibility(field, nameof(CustomFieldItemViewModel.IsDisplayName)));

        var nameEditor = new TextBox { Tag = field };
        nameEditor.SetBinding(UIElement.VisibilityProperty, BindVisibility(field, nameof(CustomFieldItemViewModel.IsEditingName)));
        // TwoWay, so text typed in the editor is written back to the field's Name.
        nameEditor.SetBinding(TextBox.TextProperty, BindTo(field, nameof(CustomFieldItemViewModel.Name), BindingMode.TwoWay));

        var plainValue = new TextBox();
        plainValue.SetBinding(UIElement.VisibilityProperty, BindVisibility(field, nameof(CustomFieldItemViewModel.IsPlain)));
        plainValue.SetBinding(TextBox.TextProperty, BindTo(field, nameof(CustomFieldItemViewModel.Value), BindingMode.TwoWay));

        // Tag holds the same field view model as every other tagged control in the row.
        var hiddenValue = new PasswordBox { Tag = field };
        hiddenValue.SetBinding(UIElement.VisibilityProperty, BindVisibility(field, nameof(CustomFieldItemViewModel.IsHidden)));
        hiddenValue.SetBinding(PasswordBox.PasswordProperty, BindTo(field, nameof(CustomFieldItemViewModel.Value), BindingMode.TwoWay));

        var revealIcon = new FontIcon();
        revealIcon.SetBinding(FontIcon.GlyphProperty, BindTo(field, nameof(CustomFieldItemViewModel.RevealGlyph)));

        var revealButton = new Button { Content = revealIcon, Tag = field };
        // Bound to IsHidden like the password box, so the reveal button appears only next to the
        // masked value.
        revealButton.SetBinding(UIElement.VisibilityProperty, BindVisibility(field, nameof(CustomFieldItemViewModel.IsHidden)));
        revealButton.SetBinding(ToolTipService.ToolTipProperty, BindTo(field, nameof(CustomFieldItemViewModel.RevealTooltip)));

        var hideToggleIcon = new FontIcon();
        hideToggleIcon.SetBinding(FontIcon.GlyphProperty, BindTo(field, nameof(CustomFieldItemViewModel.HideToggleGlyph)));

        var hideToggleButton = new Button { Content = hideToggleIcon, Tag = field };
        hideToggleButton.SetBinding(ToolTipService.ToolTipProperty, BindTo(field, nameof(CustomFieldItemViewModel.HideToggleTooltip)));

        var firstActionButton = new Button { Tag = field };
        var secondActionButton = new Button { Tag = field };

        // A StackPanel stacks vertically by default, in the order children are added. Collapsed
        // children take no space, so only the controls whose flags are true are laid out.
        var row = new StackPanel { DataContext = field };
        row.Children.Add(nameButton);
        row.Children.Add(nameEditor);
        row.Children.Add(plainValue);
        row.Children.Add(hiddenValue);
        row.Children.Add(revealButton);
        row.Children.Add(hideToggleButton);
        row.Children.Add(firstActionButton);
        row.Children.Add(secondActionButton);
        return row;
    }

    /// <summary>
    /// OneWay by default, so view model changes reach the control but edits do not flow back.
    /// </summary>
    private static Binding BindTo(object source, string path, BindingMode mode = BindingMode.OneWay)
        => new Binding { Source = source, Path = new PropertyPath(path), Mode = mode };

    private static Binding BindVisibility(object source, string path)
        => new Binding
        {
            Source = source,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay,
            Converter = new VisibleWhenTrueConverter()
        };

    private sealed class VisibleWhenTrueConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true gives Visible. False, null or any non-boolean value collapses the
        /// control.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, string language)
            => value is true ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Maps Visible back to true and anything else to false. The bindings in this file are all
        /// OneWay and never call it.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => value is Visibility visibility && visibility == Visibility.Visible;
    }

}
