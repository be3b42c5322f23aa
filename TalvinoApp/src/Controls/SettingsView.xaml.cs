/*
 * Mirrors stored settings into the panel's controls and turns user edits into events for the host;
 * the view itself saves nothing. The host pushes state in through the Load methods and
 * RefreshTemplates. Those that touch controls with change handlers first set the shared _isSyncing
 * flag, so the Toggled, SelectionChanged and ValueChanged handlers return early instead of echoing
 * loaded values back as edits. Going the other way, a handler reads the current controls and
 * raises one event. That event carries either a single value or an AppSettings whose only filled
 * properties belong to one group: auto-lock, tray or auto-type. Template cards are built in code
 * and rebuilt from the last list whenever the theme changes.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Services;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.App.Controls;

public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// True only while a Load method writes controls. Handlers that report edits check it first and
    /// return, because setting IsOn, SelectedValue or Value in code raises the same events as a
    /// user action. Each writer clears it in a finally block, so an exception mid-load cannot leave
    /// the panel ignoring later edits.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Holds the last list given to RefreshTemplates so a theme change can rebuild the cards. It
    /// stays null until the first call, so an earlier theme change rebuilds nothing.
    /// </summary>
    private IReadOnlyList<EntryTemplate>? _lastTemplates;

    public SettingsView()
    {
        InitializeComponent();

        // The markup uses Code as SelectedValuePath and NativeName as DisplayMemberPath.
        // LoadSettings therefore selects by language code, and the selection handler receives a
        // code.
        LanguageComboBox.ItemsSource = Strings.SupportedLanguages;

        // Rebuild the template cards when the theme flips so the per-card
        // Background/Border brushes pick up the new theme colors.
        ActualThemeChanged += (_, _) =>
        {
            if (_lastTemplates is not null)
            {
                RefreshTemplates(_lastTemplates);
            }
        };
    }

    public event EventHandler? CloseRequested;
    public event EventHandler<string>? LanguageChanged;
    public event EventHandler<string>? ThemeModeChanged;
    public event EventHandler<AppSettings>? AutoLockSettingsChanged;
    public event EventHandler<AppSettings>? TraySettingsChanged;
    public event EventHandler<bool>? AutostartToggleRequested;
    public event EventHandler<AppSettings>? AutoTypeSettingsChanged;
    public event EventHandler<bool>? HotkeyRecordingStateChanged;
    public event EventHandler<bool>? WindowsHelloToggleRequested;
    public event EventHandler? SetPinRequested;
    public event EventHandler? RemovePinRequested;
    public event EventHandler<bool>? RequireMasterPasswordOnStartupChanged;
    public event EventHandler? ChangeMasterPasswordRequested;
    public event EventHandler? ConfigureDuressPasswordRequested;
    public event EventHandler? RemoveDuressPasswordRequested;

    public event EventHandler? EnterLicenseRequested;

    public event EventHandler? CreateTemplateRequested;

    public event EventHandler<string>? EditTemplateRequested;

    public event EventHandler<string>? DeleteTemplateRequested;

    /// <summary>
    /// Works as a two-way switch: Security shows the security panel, and any other section shows
    /// templates. Both tab buttons call this from Click, which runs after the ToggleButton has
    /// flipped its own IsChecked, so re-clicking the active tab gets set back to checked here.
    /// </summary>
    public void SelectSection(SettingsSection section)
    {
        var isSecurity = section == SettingsSection.Security;
        SecurityTabButton.IsChecked = isSecurity;
        TemplatesTabButton.IsChecked = !isSecurity;
        SecuritySection.Visibility = isSecurity ? Visibility.Visible : Visibility.Collapsed;
        TemplatesSection.Visibility = isSecurity ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Copies every control value from settings while _isSyncing is set. Language, theme and idle
    /// minutes are normalized so the controls show the same values the handlers would later
    /// produce. The two availability updates run explicitly at the end, because the toggle handlers
    /// that normally call them are suppressed during the load.
    /// </summary>
    public void LoadSettings(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        _isSyncing = true;
        try
        {
            LanguageComboBox.SelectedValue = Strings.NormalizeLanguageCode(settings.Language);
            ThemeComboBox.SelectedValue = AppSettingsService.NormalizeThemeMode(settings.ThemeMode);
            AutoLockIdleToggle.IsOn = settings.AutoLockOnIdle;
            AutoLockIdleMinutesBox.Value = AppSettingsService.NormalizeAutoLockIdleMinutes(settings.AutoLockIdleMinutes);
            AutoLockMinimizeToggle.IsOn = settings.AutoLockOnMinimize;
            AutoLockSleepToggle.IsOn = settings.AutoLockOnSleep;
            AutoLockScreenLockToggle.IsOn = settings.AutoLockOnScreenLock;
            SystemTrayEnabledToggle.IsOn = settings.SystemTrayEnabled;
            MinimizeToTrayToggle.IsOn = settings.MinimizeToTray;
            CloseToTrayToggle.IsOn = settings.CloseToTray;
            RequireMasterPasswordOnStartupToggle.IsOn = settings.RequireMasterPasswordOnStartup;
            AutoTypeEnabledToggle.IsOn = settings.AutoTypeEnabled;
            AutoTypeHotkeyBox.Hotkey = settings.AutoTypeHotkey;
            AutoTypeUsernameHotkeyBox.Hotkey = settings.AutoTypeUsernameHotkey;
            AutoTypePasswordHotkeyBox.Hotkey = settings.AutoTypePasswordHotkey;
            AutoTypeConfirmToggle.IsOn = settings.AutoTypeConfirmBeforeTyping;
            UpdateIdleMinutesAvailability();
            UpdateTraySubOptionsAvailability();
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Autostart is loaded apart from AppSettings. The host can also call this after handling
    /// AutostartToggleRequested to show the state it actually reached.
    /// </summary>
    public void LoadAutostartState(bool enabled)
    {
        _isSyncing = true;
        try
        {
            AutostartToggle.IsOn = enabled;
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// The Hello switch stays usable when Hello is unavailable but still enabled, so it can be
    /// turned off. available=false with enabled=true gives IsEnabled=true, while false/false
    /// disables it. The PIN button reads Change or Set, and Remove shows only when a PIN exists.
    /// </summary>
    public void LoadQuickUnlockState(bool windowsHelloAvailable, bool windowsHelloEnabled, bool pinEnabled)
    {
        _isSyncing = true;
        try
        {
            WindowsHelloToggle.IsEnabled = windowsHelloAvailable || windowsHelloEnabled;
            WindowsHelloToggle.IsOn = windowsHelloEnabled;
            WindowsHelloSubtitle.Text = windowsHelloAvailable
                ? Strings.Get("Settings_WindowsHelloAvailable")
                : Strings.Get("Settings_WindowsHelloUnavailable");
            SetPinButton.Content = pinEnabled ? Strings.Get("Settings_ChangePin") : Strings.Get("Settings_SetPin");
            RemovePinButton.Visibility = pinEnabled ? Visibility.Visible : Visibility.Collapsed;
            PinStatusText.Text = pinEnabled
                ? Strings.Format("Settings_AppPinActive", QuickUnlockService.MaxPinAttempts)
                : Strings.Format("Settings_AppPinNotSetFormat", QuickUnlockService.MaxPinAttempts);
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// Follows the same pattern for the duress password: Configure becomes Change, and the Remove
    /// button appears once a duress password is configured.
    /// </summary>
    public void LoadDuressState(bool isConfigured)
    {
        _isSyncing = true;
        try
        {
            ConfigureDuressButton.Content = isConfigured ? Strings.Get("Common_Change") : Strings.Get("Settings_Configure");
            RemoveDuressButton.Visibility = isConfigured ? Visibility.Visible : Visibility.Collapsed;
            DuressStatusText.Text = isConfigured
                ? Strings.Get("Settings_DuressActive")
                : Strings.Get("Settings_DuressNotSet");
        }
        finally
        {
            _isSyncing = false;
        }
    }

    /// <summary>
    /// No _isSyncing here, because this writes only a TextBlock and button content, and neither has
    /// a change handler.
    /// </summary>
    public void LoadLicenseState(string summary, bool isLicensed)
    {
        LicenseStatusText.Text = summary;
        EnterLicenseButton.Content = isLicensed ? Strings.Get("Settings_ChangeLicenseButton") : Strings.Get("License_EnterButton");
    }

    /// <summary>
    /// Clears TemplatesListPanel and adds one card per template in list order; an empty list leaves
    /// the panel empty. The four brushes are resolved once per call from this control's current
    /// theme and set as plain values on each card, which is why a theme change must call this
    /// again. A null list throws before _lastTemplates is replaced.
    /// </summary>
    public void RefreshTemplates(IReadOnlyList<EntryTemplate> templates)
    {
        ArgumentNullException.ThrowIfNull(templates);
        _lastTemplates = templates;

        var cardBackground = ThemeResourceHelper.GetBrush(this, "PwCardBackground");
        var cardBorder = ThemeResourceHelper.GetBrush(this, "PwCardBorderBrush");
        var primaryText = ThemeResourceHelper.GetBrush(this, "PwTextPrimaryBrush");
        var secondaryText = ThemeResourceHelper.GetBrush(this, "PwTextSecondaryBrush");

        TemplatesListPanel.Children.Clear();

        foreach (var template in templates)
        {
            var row = new Grid
            {
                Padding = new Thickness(14, 12, 14, 12),
                // The theme-aware PwCardBackground resource flips with the rest of the palette.
                Background = cardBackground,
                BorderBrush = cardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ColumnSpacing = 8
            };

            // Column 0 stretches to hold the name and fields. Columns 1 and 2 size to the edit and
            // delete buttons, which only custom templates get.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = template.IsBuiltIn ? Strings.Format("Settings_TemplateBuiltInFormat", template.Name) : template.Name,
                FontWeight = FontWeights.SemiBold,
                Foreground = primaryText
            });
            // Joins field names in order, passing hidden ones through the hidden-field format. For
            // example, Notes followed by a hidden Pin gives Notes, a comma, then Pin wrapped by
            // that format. A template with no fields shows the no-extra-fields string instead.
            var fieldsSummary = template.Fields.Count == 0
                ? Strings.Get("Settings_TemplateNoExtraFields")
                : string.Join(", ", template.Fields.Select(f => f.IsHidden ? Strings.Format("Settings_TemplateHiddenFieldFormat", f.Name) : f.Name));
            info.Children.Add(new TextBlock
            {
                Text = fieldsSummary,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = secondaryText
            });
            Grid.SetColumn(info, 0);
            row.Children.Add(info);

            // Built-in templates are read-only here: their name goes through the built-in format
            // and they get no edit or delete buttons.
            if (!template.IsBuiltIn)
            {
                // The click lambdas capture this card's template Id, so the host learns which
                // template to edit or delete.
                var capturedId = template.Id;
                var editButton = new Button
                {
                    Content = new FontIcon { Glyph = "\uE70F", FontSize = 14 },
                    Style = (Style)Application.Current.Resources["FlatIconButtonStyle"]
                };
                ToolTipService.SetToolTip(editButton, Strings.Get("Settings_EditTemplateTooltip"));
                editButton.Click += (_, _) => EditTemplateRequested?.Invoke(this, capturedId);
                Grid.SetColumn(editButton, 1);
                row.Children.Add(editButton);

                var deleteButton = new Button
                {
                    Content = new FontIcon { Glyph = "\uE74D", FontSize = 14 },
                    Style = (Style)Application.Current.Resources["FlatIconButtonStyle"]
                };
                ToolTipService.SetToolTip(deleteButton, Strings.Get("Settings_DeleteTemplateTooltip"));
                deleteButton.Click += (_, _) => DeleteTemplateRequested?.Invoke(this, capturedId);
                Grid.SetColumn(deleteButton, 2);
                row.Children.Add(deleteButton);
            }

            TemplatesListPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// Turning idle lock off disables the minutes box and dims its row to 0.55 opacity but keeps
    /// its value, so switching back on restores the old number.
    /// </summary>
    private void UpdateIdleMinutesAvailability()
    {
        var enabled = AutoLockIdleToggle.IsOn;
        AutoLockIdleMinutesBox.IsEnabled = enabled;
        AutoLockIdleMinutesRow.Opacity = enabled ? 1.0 : 0.55;
    }

    /// <summary>
    /// Shared by the four auto-lock toggles and the minutes box. Every call reports all five values
    /// together, read from the controls at that moment.
    /// </summary>
    private void EmitAutoLockSettingsChanged()
    {
        if (_isSyncing)
        {
            return;
        }

        UpdateIdleMinutesAvailability();

        // An empty NumberBox has Value NaN, which falls back to 15. Otherwise the value is rounded
        // to an int before NormalizeAutoLockIdleMinutes applies its rules. Math.Round rounds
        // halves to even, so 7.5 becomes 8 and 8.5 also becomes 8.
        var minutes = AppSettingsService.NormalizeAutoLockIdleMinutes(
            double.IsNaN(AutoLockIdleMinutesBox.Value) ? 15 : (int)Math.Round(AutoLockIdleMinutesBox.Value));

        // Only the five auto-lock properties come from the controls; every other property keeps
        // the initial value AppSettings gives it.
        AutoLockSettingsChanged?.Invoke(this, new AppSettings
        {
            AutoLockOnIdle = AutoLockIdleToggle.IsOn,
            AutoLockIdleMinutes = minutes,
            AutoLockOnMinimize = AutoLockMinimizeToggle.IsOn,
            AutoLockOnSleep = AutoLockSleepToggle.IsOn,
            AutoLockOnScreenLock = AutoLockScreenLockToggle.IsOn
        });
    }

    /// <summary>
    /// Minimize-to-tray and close-to-tray depend on the tray icon. With it off, both switches are
    /// disabled and dimmed, yet their IsOn values are kept and still sent.
    /// </summary>
    private void UpdateTraySubOptionsAvailability()
    {
        var enabled = SystemTrayEnabledToggle.IsOn;
        MinimizeToTrayToggle.IsEnabled = enabled;
        CloseToTrayToggle.IsEnabled = enabled;
        MinimizeToTrayRow.Opacity = enabled ? 1.0 : 0.55;
        CloseToTrayRow.Opacity = enabled ? 1.0 : 0.55;
    }

    /// <summary>
    /// All three tray switches share this handler, and every call sends all three states together.
    /// </summary>
    private void TraySetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        UpdateTraySubOptionsAvailability();
        TraySettingsChanged?.Invoke(this, new AppSettings
        {
            SystemTrayEnabled = SystemTrayEnabledToggle.IsOn,
            MinimizeToTray = MinimizeToTrayToggle.IsOn,
            CloseToTray = CloseToTrayToggle.IsOn
        });
    }

    /// <summary>
    /// Forwards the requested state only. The switch stays as the user set it until
    /// LoadAutostartState writes it again.
    /// </summary>
    private void AutostartToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        AutostartToggleRequested?.Invoke(this, AutostartToggle.IsOn);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);

    private void SecurityTabButton_Click(object sender, RoutedEventArgs e) => SelectSection(SettingsSection.Security);

    private void TemplatesTabButton_Click(object sender, RoutedEventArgs e) => SelectSection(SettingsSection.Templates);

    private void AutoLockSetting_Changed(object sender, RoutedEventArgs e)
    {
        EmitAutoLockSettingsChanged();
    }


    /// <summary>
    /// Clearing the box yields NewValue NaN, which is ignored so an empty field sends nothing. The
    /// 15-minute fallback in EmitAutoLockSettingsChanged covers a toggle flipped while the box is
    /// empty.
    /// </summary>
    private void AutoLockIdleMinutesBox_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (_isSyncing)
        {
            return;
        }

        if (double.IsNaN(args.NewValue))
        {
            return;
        }

        EmitAutoLockSettingsChanged();
    }

    /// <summary>
    /// The host reports the result of registering the three hotkeys, and disabled auto-type takes
    /// precedence over any failure text. Otherwise failed combos are listed in full, username,
    /// password order. If only the username key Ctrl+Shift+U fails, the failure string receives
    /// "Ctrl+Shift+U"; two failures are joined as "X, Y".
    /// </summary>
    public void UpdateAutoTypeHotkeyStatus(
        bool enabled,
        bool fullRegistered,
        string fullHotkey,
        bool usernameRegistered,
        string usernameHotkey,
        bool passwordRegistered,
        string passwordHotkey)
    {
        if (!enabled)
        {
            AutoTypeHotkeyStatusText.Text = Strings.Get("Settings_AutoTypeDisabled");
            return;
        }

        var failures = new List<string>();
        if (!fullRegistered) failures.Add(fullHotkey);
        if (!usernameRegistered) failures.Add(usernameHotkey);
        if (!passwordRegistered) failures.Add(passwordHotkey);

        AutoTypeHotkeyStatusText.Text = failures.Count == 0
            ? Strings.Format("Settings_AutoTypeAllActive", fullHotkey, usernameHotkey, passwordHotkey)
            : Strings.Format("Settings_AutoTypeRegisterFailed", string.Join(", ", failures));
    }

    private void AutoTypeSetting_Changed(object sender, RoutedEventArgs e)
    {
        EmitAutoTypeSettingsChanged();
    }

    /// <summary>
    /// All three HotkeyBoxes share this handler, so any one changing re-sends all three hotkeys.
    /// </summary>
    private void AutoTypeHotkeyBox_HotkeyChanged(object? sender, string e)
    {
        EmitAutoTypeSettingsChanged();
    }

    /// <summary>
    /// Not gated by _isSyncing, so recording start and stop always reach the host.
    /// </summary>
    private void AutoTypeHotkeyBox_RecordingStateChanged(object? sender, bool isRecording) =>
        HotkeyRecordingStateChanged?.Invoke(this, isRecording);

    /// <summary>
    /// Blank or whitespace hotkeys fall back to fixed defaults in the event only, while the boxes
    /// themselves keep showing empty. Other values are trimmed, so " Ctrl+Alt+K " is sent as
    /// "Ctrl+Alt+K".
    /// </summary>
    private void EmitAutoTypeSettingsChanged()
    {
        if (_isSyncing)
        {
            return;
        }

        var hotkey = string.IsNullOrWhiteSpace(AutoTypeHotkeyBox.Hotkey) ? "Ctrl+Shift+A" : AutoTypeHotkeyBox.Hotkey.Trim();
        var usernameHotkey = string.IsNullOrWhiteSpace(AutoTypeUsernameHotkeyBox.Hotkey) ? "Ctrl+Shift+U" : AutoTypeUsernameHotkeyBox.Hotkey.Trim();
        var passwordHotkey = string.IsNullOrWhiteSpace(AutoTypePasswordHotkeyBox.Hotkey) ? "Ctrl+Shift+P" : AutoTypePasswordHotkeyBox.Hotkey.Trim();

        AutoTypeSettingsChanged?.Invoke(this, new AppSettings
        {
            AutoTypeEnabled = AutoTypeEnabledToggle.IsOn,
            AutoTypeHotkey = hotkey,
            AutoTypeUsernameHotkey = usernameHotkey,
            AutoTypePasswordHotkey = passwordHotkey,
            AutoTypeConfirmBeforeTyping = AutoTypeConfirmToggle.IsOn
        });
    }

    private void CreateTemplateButton_Click(object sender, RoutedEventArgs e) =>
        CreateTemplateRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Sends the requested Hello state. The switch keeps the user's position until
    /// LoadQuickUnlockState writes it again.
    /// </summary>
    private void WindowsHelloToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        WindowsHelloToggleRequested?.Invoke(this, WindowsHelloToggle.IsOn);
    }

    private void SetPinButton_Click(object sender, RoutedEventArgs e) => SetPinRequested?.Invoke(this, EventArgs.Empty);

    private void RemovePinButton_Click(object sender, RoutedEventArgs e) => RemovePinRequested?.Invoke(this, EventArgs.Empty);

    private void RequireMasterPasswordOnStartupToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        RequireMasterPasswordOnStartupChanged?.Invoke(
            this,
            RequireMasterPasswordOnStartupToggle.IsOn);
    }

    private void ChangeMasterPasswordButton_Click(object sender, RoutedEventArgs e) =>
        ChangeMasterPasswordRequested?.Invoke(this, EventArgs.Empty);

    private void ConfigureDuressButton_Click(object sender, RoutedEventArgs e) =>
        ConfigureDuressPasswordRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// SelectedValue is null when nothing is selected, and then no event is raised.
    /// </summary>
    private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        if (LanguageComboBox.SelectedValue is string language)
        {
            LanguageChanged?.Invoke(this, language);
        }
    }

    /// <summary>
    /// The Tag is normalized again, so the host always receives the form NormalizeThemeMode
    /// returns.
    /// </summary>
    private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSyncing)
        {
            return;
        }

        if (ThemeComboBox.SelectedValue is string themeMode)
        {
            ThemeModeChanged?.Invoke(this, AppSettingsService.NormalizeThemeMode(themeMode));
        }
    }

    private void RemoveDuressButton_Click(object sender, RoutedEventArgs e) =>
        RemoveDuressPasswordRequested?.Invoke(this, EventArgs.Empty);

    private void EnterLicenseButton_Click(object sender, RoutedEventArgs e) =>
        EnterLicenseRequested?.Invoke(this, EventArgs.Empty);
}
