/*
 * Builds the main vault window around a view model, which is either supplied or made by the
 * factory, and ties its named controls to view model properties through bindings created in code.
 * Every binding uses the view model as its source and is one-way or one-time, but for the
 * editor's title, username, URL and notes, which write back as the user types; boolean flags turn
 * into Visibility through one shared converter. Closing is gated: the first close request is
 * cancelled while the view model decides, and a flag then lets the repeated close go through.
 * Ctrl+C on the entry grid is passed to the view model to copy the selected password.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Controls;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Core;

using Talvino.App.Services;

namespace Talvino.App
{
    /// <summary>
    /// Main application window for Talvino.App.
    /// Constructs <see cref="MainViewModel"/> and forwards the <see cref="AppWindow"/>
    /// closing request to the ViewModel.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Stateless, so one static instance serves every visibility binding made by
        /// BindVisibility.
        /// </summary>
        private static readonly IValueConverter BoolToVisibility = new BoolToVisibilityConverter();

        /// <summary>
        /// Assigned in InitializeAppWindow, which the constructor calls, so it stays null only
        /// during construction.
        /// </summary>
        private AppWindow? _appWindow;
        /// <summary>
        /// Stays false until the view model answers AllowClose; once true, any further Closing
        /// event passes straight through without asking again.
        /// </summary>
        private bool _allowClose;

        /// <summary>
        /// Window ViewModel exposed to UI bindings.
        /// </summary>
        public MainViewModel ViewModel { get; }

        /// <summary>
        /// Initializes a new <see cref="MainWindow"/> with the production
        /// <see cref="MainViewModelFactory"/>.
        /// </summary>
        public MainWindow()
            : this(MainViewModelFactory.Create())
        {
        }

        /// <summary>
        /// The window App starts; with startMinimized (the --minimized switch or a start with
        /// Windows) it opens minimized.
        /// </summary>
        public MainWindow(bool startMinimized)
            : this()
        {
            if (startMinimized && _appWindow?.Presenter is OverlappedPresenter presenter)
            {
                presenter.Minimize();
            }
        }

        /// <summary>
        /// Initializes a new <see cref="MainWindow"/> with an explicit
        /// <see cref="MainViewModel"/>.
        /// </summary>
        public MainWindow(MainViewModel viewModel)
        {
            // Must be set before BindViewModel, because every binding uses ViewModel as its
            // Source. InitializeComponent must run before the bindings too, so that the named
            // controls they target already exist.
            ViewModel = viewModel;
            _appSettings = _settingsService.Load();
            ViewModel.LoadGroupExpandedStates(_appSettings.GroupExpandedStates);
            InitializeComponent();
            ApplyThemeMode();
            BindViewModel();
            // A licence activated earlier is read back at start.
            RefreshLicenseStatus();
            // The banner turns to a warning whenever the entry count reaches the limit.
            ViewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.IsSharewareLimitReached))
                    UpdateSharewareBannerSeverity();
            };
            MultiSelectSummaryPanel.Bind(ViewModel.MultiSelection);
            // The view model's result messages show in a status line under the panes.
            RootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var statusMessageBorder = CreateStatusMessageBorder();
            statusMessageBorder.Padding = new Thickness(12, 4, 12, 4);
            Grid.SetRow(statusMessageBorder, 3);
            RootGrid.Children.Add(statusMessageBorder);
            _exportCoordinator = new VaultExportCoordinator(ViewModel, new ExportHostAdapter(this));
            // The idle time is checked every 30 seconds for the auto-lock on idle.
            var idleLockTimer = DispatcherQueue.CreateTimer();
            idleLockTimer.Interval = TimeSpan.FromSeconds(30);
            idleLockTimer.Tick += IdleLockTimer_Tick;
            idleLockTimer.Start();
            // The TOTP code and its countdown are refreshed every second while the vault is open.
            var totpTimer = DispatcherQueue.CreateTimer();
            totpTimer.Interval = TimeSpan.FromSeconds(1);
            totpTimer.Tick += (_, _) =>
            {
                if (ViewModel.IsUnlocked)
                    ViewModel.RefreshTotp();
            };
            totpTimer.Start();
            // The stored quick-unlock record (PIN and Windows Hello) and whether Windows Hello is
            // available are read once at start, so the PIN box and the Windows Hello button can
            // unlock.
            DispatcherQueue.TryEnqueue(async () =>
            {
                _windowsHelloAvailable = await _windowsHelloService.IsAvailableAsync();
                _quickUnlockData = await _quickUnlockService.LoadProtectedAsync(_windowsHelloService.UnprotectKeyAsync);
                UpdateUnlockUiMode();
            });
            // Settings changes that come in bursts (auto-lock, tray, auto-type) are written once,
            // half a second after the last of them.
            _saveSettingsTimer = DispatcherQueue.CreateTimer();
            _saveSettingsTimer.Interval = TimeSpan.FromMilliseconds(500);
            _saveSettingsTimer.IsRepeating = false;
            _saveSettingsTimer.Tick += (_, _) =>
            {
                if (_pendingAutoLockSettingsSave)
                {
                    _pendingAutoLockSettingsSave = false;
                    _settingsService.Save(_appSettings);
                }
            };
            SystemBackdrop = new MicaBackdrop();
            // Clearing the grid's own brush keeps it from painting over the Mica backdrop set just
            // above.
            RootGrid.Background = null;
            // Together with SetTitleBar, this draws the page content under the system caption area
            // and makes AppTitleBar the region that drags the window.
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);

            // Subscribes to AppWindow.Closing, which is where the close confirmation happens.
            InitializeAppWindow();
            // The auto-type hotkeys arrive as messages to this window.
            _globalHotkeyService = new GlobalHotkeyService(_hwnd);
            _globalHotkeyService.HotkeyPressed += async (_, mode) => await HandleAutoTypeHotkeyAsync(mode);
            RefreshAutoTypeHotkeyRegistration();
            _trayIconService = new TrayIconService(DispatcherQueue, RestoreFromTray, async () => await CloseAfterUnsavedChangesAsync());
            _trayIconService.SetVisible(_appSettings.SystemTrayEnabled);
            // Session lock, sleep and minimizing lock the vault, and minimizing hides the window
            // to the tray, as the settings say.
            _sessionMonitor = new SystemSessionMonitor(_hwnd);
            _sessionMonitor.SessionLocked += (_, _) => LockOnSessionEvent(_appSettings.AutoLockOnScreenLock);
            _sessionMonitor.Suspending += (_, _) => LockOnSessionEvent(_appSettings.AutoLockOnSleep);
            var wasMinimized = false;
            _appWindow!.Changed += (_, _) =>
            {
                var minimized = _appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized };
                if (minimized && !wasMinimized)
                {
                    LockOnSessionEvent(_appSettings.AutoLockOnMinimize);
                    if (_appSettings.MinimizeToTray && _appSettings.SystemTrayEnabled)
                    {
                        _appWindow.Hide();
                        _isHiddenToTray = true;
                    }
                }

                wasMinimized = minimized;
            };
            // The browser bridge answers paired extensions until the window closes.
            _browserBridge = new BrowserBridgeService(
                ViewModel,
                RespondToBrowserPairingRequestAsync,
                entry => ConfirmMasterPasswordAsync(
                    Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                    Strings.Format("Dialog_RepromptCopyPassword", entry.Title)),
                RestoreFromTray,
                LockVaultUiImmediate,
                RunOnUiAsync);
            RefreshBrowserIntegrationRegistration();
            _browserBridge.Start();
            this.Closed += Window_Closed;
        }

        private void InitializeAppWindow()
        {
            // The Closing event that can be cancelled lives on AppWindow, not on Window, so the
            // handle is converted to a WindowId and then to this window's AppWindow.
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            _hwnd = hwnd;
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            _appWindow = AppWindow.GetFromWindowId(windowId);

            _appWindow.Closing += AppWindow_Closing;
        }

        /// <summary>
        /// An async void event handler: it returns to the event source at its first await, so
        /// anything that must affect this close has to happen before that point.
        /// </summary>
        private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (_allowClose)
            {
                return;
            }

            // Set before the await, because a later assignment would arrive after the event source
            // has already read the args.
            args.Cancel = true;

            // With the tray and close to tray on, closing hides the window to the tray as
            // minimizing does; the tray's exit item closes the app.
            if (_appSettings.CloseToTray && _appSettings.SystemTrayEnabled)
            {
                _appWindow!.Hide();
                _isHiddenToTray = true;
                return;
            }

            await CloseAfterUnsavedChangesAsync();
        }

        /// <summary>
        /// Unsaved changes are saved or discarded first, in the window brought back from the tray;
        /// a cancel, or a save that leaves changes pending, keeps the window open.
        /// </summary>
        private async Task CloseAfterUnsavedChangesAsync()
        {
            if (ViewModel.HasUnsavedChanges)
                RestoreFromTray();

            if (await EnsureUnsavedChangesHandledAsync())
            {
                // The flag is set before Close so that, if closing raises Closing again, the
                // handler returns at once instead of asking the view model a second time.
                _allowClose = true;
                Close();
            }
        }

        private void Window_Closed(object? sender, WindowEventArgs args)
        {
            _browserBridge?.Dispose();
            _trayIconService?.SetVisible(false);
        }

        private void PasswordEntryGrid_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // The key state is masked with Down because it can also carry the Locked flag. The
            // letter C without Control, or any other key, does nothing here.
            if (e.Key == VirtualKey.C &&
                (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control) & CoreVirtualKeyStates.Down) == CoreVirtualKeyStates.Down)
            {
                CopyPasswordButton_Click(sender, e);
            }
        }

        /// <summary>
        /// Property paths are plain strings resolved against MainViewModel at run time, so renaming
        /// a view model property leaves the control unbound without a compile error. Matching Edit
        /// and View controls share one path, so both modes change together.
        /// </summary>
        private void BindViewModel()
        {
            // Entry editor
            BindVisibility(EditPasswordHistoryPanel, "ShowPasswordHistoryPanel");
            BindVisibility(ViewPasswordHistoryPanel, "ShowPasswordHistoryPanel");
            BindVisibility(EditTotpFieldPanel, "ShowTotpField");
            BindVisibility(EditTotpErrorText, "HasInvalidTotpInput");
            BindVisibility(EditTotpPreviewPanel, "HasValidTotp");
            BindVisibility(ViewTotpPanel, "HasValidTotp");
            BindVisibility(EditUrlFieldPanel, "ShowUrlField");
            EditNotesTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Notes"));
            // OneTime reads the collection once. Later changes show only if that same collection
            // object reports them; assigning a new collection to the property is not picked up.
            Bind(EditCustomFieldsList, ItemsControl.ItemsSourceProperty, "CustomFieldItems", BindingMode.OneTime);
            Bind(ViewCustomFieldsList, ItemsControl.ItemsSourceProperty, "CustomFieldItems", BindingMode.OneTime);
            EditUrlTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Url"));
            Bind(EditTotpCodeText, TextBlock.TextProperty, "FormattedTotpCode");
            Bind(ViewTotpCodeText, TextBlock.TextProperty, "FormattedTotpCode");
            // ScaleX multiplies the element's rendered width, so a TotpProgress of 0.5 draws the
            // progress bar at half width.
            Bind(EditTotpProgressScale, ScaleTransform.ScaleXProperty, "TotpProgress");
            Bind(ViewTotpProgressScale, ScaleTransform.ScaleXProperty, "TotpProgress");
            Bind(EditTotpRemainingText, TextBlock.TextProperty, "TotpRemainingText");
            Bind(ViewTotpRemainingText, TextBlock.TextProperty, "TotpRemainingText");
            Bind(EditPasswordHistoryList, ItemsControl.ItemsSourceProperty, "PasswordHistoryItems", BindingMode.OneTime);
            Bind(ViewPasswordHistoryList, ItemsControl.ItemsSourceProperty, "PasswordHistoryItems", BindingMode.OneTime);
            Bind(EditPasswordHistoryHeaderText, TextBlock.TextProperty, "PasswordHistoryHeader");
            Bind(EditPasswordHistoryButton, ToolTipService.ToolTipProperty, "PasswordHistoryHeader");
            Bind(ViewPasswordHistoryHeaderText, TextBlock.TextProperty, "PasswordHistoryHeader");
            Bind(ViewPasswordHistoryButton, ToolTipService.ToolTipProperty, "PasswordHistoryHeader");
            BindVisibility(EditPasswordHistoryButton, "HasPasswordHistory");
            BindVisibility(ViewPasswordHistoryButton, "HasPasswordHistory");
            EditUsernameTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Username"));
            Bind(EditFavoriteButton, ToolTipService.ToolTipProperty, "SelectedEntryFavoriteTooltip");
            Bind(ViewFavoriteButton, ToolTipService.ToolTipProperty, "SelectedEntryFavoriteTooltip");
            Bind(EditFavoriteIcon, FontIcon.GlyphProperty, "SelectedEntryFavoriteGlyph");
            Bind(ViewFavoriteIcon, FontIcon.GlyphProperty, "SelectedEntryFavoriteGlyph");
            EditTitleTextBox.SetBinding(TextBox.TextProperty, TwoWay("SelectedEntry.Title"));
            Bind(EditEntryIcon, VaultIconView.IconNameProperty, "SelectedEntryIconName");
            Bind(ViewEntryIcon, VaultIconView.IconNameProperty, "SelectedEntryIconName");
            Bind(EditEntryIcon, VaultIconView.IconColorProperty, "SelectedEntryIconColor");
            Bind(ViewEntryIcon, VaultIconView.IconColorProperty, "SelectedEntryIconColor");

            // Entry details
            BindVisibility(ViewMainFieldsPanel, "HasSelectedEntryMainFields");
            BindVisibility(ViewNotesPanel, "HasSelectedEntryNotes");
            Bind(ViewUpdatedAtText, TextBlock.TextProperty, "SelectedEntryUpdatedAtText");
            BindVisibility(ViewRepromptIndicator, "SelectedEntryRequireReprompt");
            Bind(ViewNotesText, TextBlock.TextProperty, "SelectedEntryNotes");
            BindVisibility(ViewUsernameRow, "HasSelectedEntryUsername");
            BindVisibility(ViewUsernameField, "HasSelectedEntryUsername");
            BindVisibility(ViewPasswordRow, "HasSelectedEntryPassword");
            BindVisibility(ViewUrlRow, "HasSelectedEntryUrl");
            BindVisibility(ViewCustomFieldsList, "HasCustomFields");
            Bind(ViewUrlText, TextBlock.TextProperty, "SelectedEntryUrl");
            Bind(ViewPasswordRevealButton, ToolTipService.ToolTipProperty, "ViewPasswordRevealTooltip");
            Bind(ViewPasswordRevealIcon, FontIcon.GlyphProperty, "ViewPasswordRevealGlyph");
            Bind(ViewPasswordText, TextBlock.TextProperty, "SelectedEntryPasswordDisplay");
            Bind(ViewUsernameText, TextBlock.TextProperty, "SelectedEntryUsername");
            Bind(ViewTitleText, TextBlock.TextProperty, "SelectedEntryTitleDisplay");
            BindVisibility(ViewCategoryPanel, "HasSelectedEntryCategory");
            Bind(ViewCategoryIcon, VaultIconView.IconNameProperty, "SelectedEntryCategoryIcon");
            Bind(ViewCategoryText, TextBlock.TextProperty, "SelectedEntryCategoryName");

            // Entry list
            BindVisibility(EmptyEntriesPanel, "IsVisibleEntriesEmpty");
            Bind(EntriesListView, ItemsControl.ItemsSourceProperty, "VisibleEntries", BindingMode.OneTime);
            BindVisibility(EntriesListView, "HasVisibleEntries");
            BindVisibility(MultiSelectToolbar, "MultiSelection.IsMultiSelectMode");
            // One-way only: clicking the toggle does not write IsMultiSelectMode back through this
            // binding.
            Bind(MultiSelectToggleButton, ToggleButton.IsCheckedProperty, "MultiSelection.IsMultiSelectMode");
            Bind(ExportSelectedButton, Control.IsEnabledProperty, "MultiSelection.HasSelection");
            Bind(ExportSelectedText, TextBlock.TextProperty, "MultiSelection.ExportButtonLabel");
            Bind(ToggleVisibleText, TextBlock.TextProperty, "MultiSelection.ToggleVisibleLabel");
            Bind(SelectionCountTextBlock, TextBlock.TextProperty, "MultiSelection.SelectionCountText");
            Bind(MultiSelectToggleButton, ToolTipService.ToolTipProperty, "MultiSelection.MultiSelectButtonTooltip");
            Bind(SortButton, ToolTipService.ToolTipProperty, "SortButtonTooltip");
            Bind(ActiveListTitleText, TextBlock.TextProperty, "ActiveListTitle");
            Bind(ActiveListCountTextBlock, TextBlock.TextProperty, "ActiveListCountText");
            // One-way: the box shows SearchQuery, but typed text is not written back through this
            // binding.
            Bind(SearchTextBox, TextBox.TextProperty, "SearchQuery");

            // Sidebar
            Bind(AuditButton, ToolTipService.ToolTipProperty, "AuditButtonTooltip");
            // Every sidebar item follows one alignment value, so they all re-align together when
            // the sidebar expands or collapses.
            Bind(SidebarAllEntriesContent, FrameworkElement.HorizontalAlignmentProperty, "SidebarContentHorizontalAlignment");
            Bind(SidebarFavoritesContent, FrameworkElement.HorizontalAlignmentProperty, "SidebarContentHorizontalAlignment");
            Bind(SidebarAuditContent, FrameworkElement.HorizontalAlignmentProperty, "SidebarContentHorizontalAlignment");
            Bind(SidebarCategoriesContent, FrameworkElement.HorizontalAlignmentProperty, "SidebarContentHorizontalAlignment");
            Bind(SidebarSettingsContent, FrameworkElement.HorizontalAlignmentProperty, "SidebarContentHorizontalAlignment");
            BindVisibility(SidebarAllEntriesLabel, "IsSidebarExpanded");
            BindVisibility(SidebarFavoritesLabel, "IsSidebarExpanded");
            BindVisibility(SidebarAuditLabel, "IsSidebarExpanded");
            // The badge text and label are hidden with the other labels when the sidebar is
            // collapsed. The badge container itself follows ShowAuditBadge on the line below.
            BindVisibility(SidebarAuditBadgeText, "IsSidebarExpanded");
            BindVisibility(SidebarAuditBadgeLabel, "IsSidebarExpanded");
            BindVisibility(SidebarCategoriesLabel, "IsSidebarExpanded");
            BindVisibility(SidebarCategoriesAddButton, "IsSidebarExpanded");
            BindVisibility(SidebarSettingsLabel, "IsSidebarExpanded");
            BindVisibility(SidebarLockLabel, "IsSidebarExpanded");
            BindVisibility(SidebarVersionText, "IsSidebarExpanded");
            BindVisibility(SidebarAuditBadge, "ShowAuditBadge");
            Bind(SidebarAuditBadgeText, TextBlock.TextProperty, "AuditBadgeText");
            // When the sidebar is collapsed, this dot takes the place of the hidden badge text.
            BindVisibility(SidebarCollapsedAuditDot, "IsSidebarCollapsed");
        }

        /// <summary>
        /// Shortcut for one-way visibility bindings: true gives Visible, while false, null or a
        /// non-bool value gives Collapsed.
        /// </summary>
        private void BindVisibility(DependencyObject target, string path)
        {
            Bind(target, UIElement.VisibilityProperty, path, BindingMode.OneWay, BoolToVisibility);
        }

        /// <summary>
        /// Defaults to one-way with no converter, so the raw property value is written into the
        /// target property.
        /// </summary>
        private void Bind(
            DependencyObject target,
            DependencyProperty property,
            string path,
            BindingMode mode = BindingMode.OneWay,
            IValueConverter? converter = null)
        {
            // An explicit Source makes the binding independent of the element's DataContext.
            var binding = new Binding
            {
                Source = ViewModel,
                Path = new PropertyPath(path),
                Mode = mode,
                Converter = converter,
            };
            // Replaces any binding already set on that property of that target.
            BindingOperations.SetBinding(target, property, binding);
        }

        private sealed class BoolToVisibilityConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, string language)
            {
                // The pattern matches only a boxed true, so null or a non-bool value collapses the
                // element just as false does.
                return value is true ? Visibility.Visible : Visibility.Collapsed;
            }

            public object ConvertBack(object value, Type targetType, object parameter, string language)
            {
                // Visible maps to true and everything else to false. This path runs only for
                // two-way bindings, and none of the bindings made here are two-way.
                return value is Visibility visibility && visibility == Visibility.Visible;
            }
        }
    }
}
