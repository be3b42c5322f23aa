/*
 * Builds three dialogs and two click handlers in code rather than XAML. The preview dialog shows a
 * list of entries one page at a time and reports whether the user chose to add them. The template
 * editor edits a working copy of a template and hands it back only after Save with a non-blank
 * name. The two handlers toggle a custom field's hidden or revealed flag, and they ask for the
 * master password first when the selected entry requires it. Each dialog keeps its state in local
 * variables that the event-handler closures capture, and reads its controls only after `ShowAsync`
 * completes.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Helpers;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Microsoft.UI.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Foundation;
using Windows.Security.Credentials.UI;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window {


    /// <summary>
    /// Returns true only when the dialog closes through the primary button. Closing it any other
    /// way returns false. The list needs at least one entry, because the first render reads
    /// `entries[0]` directly.
    /// </summary>
    private async Task<bool> ShowQrPreviewDialogAsync(IReadOnlyList<VaultEntry> entries) {
        int currentIndex = 0;
        var navGrid = new Grid {
            Visibility = entries.Count > 1 ? Visibility.Visible : Visibility.Collapsed,
            ColumnSpacing = 8
        };
        // The three columns hold the previous button, the index text and the next button. The
        // middle column is star-sized, so the index text takes the leftover width and stays
        // centred between the two buttons.
        navGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        navGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var prevButton = new Button { Content = Strings.Get("QrPreview_PrevButton") };
        var indexText = new TextBlock {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = 0.8
        };
        var nextButton = new Button { Content = Strings.Get("QrPreview_NextButton") };
        Grid.SetColumn(prevButton, 0);
        Grid.SetColumn(indexText, 1);
        Grid.SetColumn(nextButton, 2);
        navGrid.Children.Add(prevButton);
        navGrid.Children.Add(indexText);
        navGrid.Children.Add(nextButton);

        var titleValue = new TextBlock {
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        var fieldsPanel = new StackPanel { Spacing = 10 };
        var statusCopyText = new TextBlock {
            FontSize = 12,
            Opacity = 0.75,
            Visibility = Visibility.Collapsed
        };

        // The fields the preview lists, as in PreviewEntriesMenuItem_Click: login, password, URL, TOTP
        // secret and the named custom fields; secrets are masked.
        static IEnumerable<(string Label, string Value, bool IsMasked)> QrFields(VaultEntry entry) {
            (string, string?, bool)[] main = [
                (Strings.Get("QrPreview_UsernameLabel"), entry.Username, false),
                (Strings.Get("Entry_Password"), entry.Password, true),
                (Strings.Get("Entry_Url"), entry.Url, false),
                (Strings.Get("QrPreview_TotpSecretLabel"), entry.TotpSecret, true)];
            foreach (var (label, value, masked) in main.Concat(entry.CustomFields.Select(f => (f.Name, (string?)f.Value, f.IsHidden)))) {
                if (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrEmpty(value))
                    yield return (label, value, masked);
            }
        }

        // The render and the two navigation handlers share `currentIndex`. Every render clears and
        // rebuilds the whole field list, so the reveal state of each field resets to masked
        // whenever the user moves to another entry.
        void RenderCurrentEntry() {
            var entry = entries[currentIndex];
            titleValue.Text = entry.Title;
            // The index is shown 1-based. For example, `currentIndex` 0 with 3 entries passes 1
            // and 3 to the format string.
            indexText.Text = Strings.Format("QrPreview_IndexFormat", currentIndex + 1, entries.Count);

            fieldsPanel.Children.Clear();
            foreach (var field in QrFields(entry)) {
                var fieldLayout = new StackPanel { Spacing = 4 };
                fieldLayout.Children.Add(new TextBlock {
                    Text = field.Label,
                    FontSize = 12,
                    Opacity = 0.75
                });

                string rawValue = field.Value;
                // The number of asterisks is the value length clamped to the range 4 to 24. A
                // 2-character value shows 4 asterisks, a 10-character value shows 10, and a
                // 40-character value shows 24, so very short or very long values don't reveal
                // their exact length.
                string displayValue = field.IsMasked ? new string('*', Math.Min(Math.Max(rawValue.Length, 4), 24)) : rawValue;
                var valueText = new TextBlock {
                    Text = displayValue,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    FontFamily = new FontFamily("Consolas")
                };
                fieldLayout.Children.Add(valueText);

                if (field.IsMasked) {
                    // Each masked field gets its own captured `isRevealed` flag. As a result,
                    // every reveal button toggles only its own value text.
                    bool isRevealed = false;
                    var revealButton = new Button {
                        Content = Strings.Get("QrPreview_RevealButton"),
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    revealButton.Click += (_, _) => {
                        isRevealed = !isRevealed;
                        valueText.Text = isRevealed ? rawValue : displayValue;
                        revealButton.Content = isRevealed ? Strings.Get("QrPreview_HideButton") : Strings.Get("QrPreview_RevealButton");
                    };
                    fieldLayout.Children.Add(revealButton);
                }

                fieldsPanel.Children.Add(fieldLayout);
            }

            // The buttons are disabled at either end of the list. The click handlers also check
            // the bounds, so the index can't leave the range 0 to Count-1.
            prevButton.IsEnabled = currentIndex > 0;
            nextButton.IsEnabled = currentIndex < entries.Count - 1;
            navGrid.Visibility = entries.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Navigating hides the status text before the next entry is drawn.
        prevButton.Click += (_, _) => {
            if (currentIndex > 0) {
                currentIndex--;
                statusCopyText.Visibility = Visibility.Collapsed;
                RenderCurrentEntry();
            }
        };
        nextButton.Click += (_, _) => {
            if (currentIndex < entries.Count - 1) {
                currentIndex++;
                statusCopyText.Visibility = Visibility.Collapsed;
                RenderCurrentEntry();
            }
        };

        // The first render runs before the dialog exists, so the panels already have content when
        // the dialog opens.
        RenderCurrentEntry();

        var contentPanel = new StackPanel { Spacing = 12, MinWidth = 420 };
        contentPanel.Children.Add(navGrid);
        contentPanel.Children.Add(titleValue);
        contentPanel.Children.Add(new ScrollViewer {
            Content = fieldsPanel,
            MaxHeight = 360
        });
        contentPanel.Children.Add(statusCopyText);

        // The Close button is the default button, so pressing Enter dismisses the dialog instead
        // of adding the entries.
        var dialog = new ContentDialog {
            Title = entries.Count == 1
                ? Strings.Get("QrPreview_SingleTitle")
                : Strings.Format("QrPreview_MultiTitleFormat", entries.Count),
            Content = contentPanel,
            PrimaryButtonText = Strings.Get("QrPreview_AddToVaultButton"),
            CloseButtonText = Strings.Get("Common_Close"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = CurrentDialogTheme
        };

        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Works on a new template or a clone of `existing`, so cancelling leaves the caller's template
    /// untouched. Returns null on Cancel or when the name is blank. Otherwise it returns the edited
    /// copy, and the caller must store it.
    /// </summary>
    private async Task<EntryTemplate?> ShowTemplateEditorDialogAsync(EntryTemplate? existing) {
        var template = existing is null ? new EntryTemplate() : EntryTemplateService.CloneTemplate(existing);

        var panel = new StackPanel { Spacing = 10, MinWidth = 400 };
        var nameBox = new TextBox {
            Header = Strings.Get("TemplateEditor_NameHeader"),
            PlaceholderText = Strings.Get("TemplateEditor_NamePlaceholder"),
            Text = template.Name,
        };
        panel.Children.Add(nameBox);

        panel.Children.Add(new TextBlock { Text = Strings.Get("TemplateEditor_VisibleStandardFields"), FontSize = 12, FontWeight = FontWeights.SemiBold });
        var fieldsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var usernameCheck = new CheckBox { Content = Strings.Get("TemplateEditor_FieldUsername"), IsChecked = template.ShowUsername, MinWidth = 0 };
        var passwordCheck = new CheckBox { Content = Strings.Get("Entry_Password"), IsChecked = template.ShowPassword, MinWidth = 0 };
        var urlCheck = new CheckBox { Content = Strings.Get("Entry_Url"), IsChecked = template.ShowUrl, MinWidth = 0 };
        var totpCheck = new CheckBox { Content = Strings.Get("Entry_TwoFactorShort"), IsChecked = template.ShowTotp, MinWidth = 0 };
        fieldsRow.Children.Add(usernameCheck);
        fieldsRow.Children.Add(passwordCheck);
        fieldsRow.Children.Add(urlCheck);
        fieldsRow.Children.Add(totpCheck);
        panel.Children.Add(fieldsRow);

        panel.Children.Add(new TextBlock { Text = Strings.Get("TemplateEditor_ExtraFieldsHeader"), FontSize = 12, FontWeight = FontWeights.SemiBold });
        var fieldsPanel = new StackPanel { Spacing = 6 };
        // This list tracks the name box and hidden box of every row in `fieldsPanel`, in display
        // order. It is the only source read when the dialog closes. The remove handler keeps it in
        // step with the panel.
        var fieldRows = new List<(TextBox Name, CheckBox IsHidden)>();

        // `AddFieldRow` is a local function declared at the end of the method. C# allows a local
        // function to be called before its declaration.
        foreach (var field in template.Fields) {
            AddFieldRow(field.Name, field.IsHidden);
        }

        panel.Children.Add(new ScrollViewer { Content = fieldsPanel, MaxHeight = 200 });

        var addFieldButton = new Button { Content = Strings.Get("TemplateEditor_AddFieldButton"), HorizontalAlignment = HorizontalAlignment.Left };
        addFieldButton.Click += (_, _) => {
            // Rows added through the button start with the hidden box checked.
            AddFieldRow(string.Empty, isHidden: true);
        };
        panel.Children.Add(addFieldButton);

        var dialog = new ContentDialog {
            Title = existing is null ? Strings.Get("Settings_NewTemplate") : Strings.Get("Settings_EditTemplateTooltip"),
            Content = panel,
            PrimaryButtonText = Strings.Get("Common_Save"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
            RequestedTheme = CurrentDialogTheme
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) {
            return null;
        }

        // A name that is empty or only whitespace discards every edit, including changes to fields
        // and checkboxes. The caller sees null, the same as for Cancel.
        string name = nameBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) {
            return null;
        }

        template.Name = name;
        // `IsChecked` is a nullable bool, and comparing it to `true` maps both null and false to
        // false.
        template.ShowUsername = usernameCheck.IsChecked == true;
        template.ShowPassword = passwordCheck.IsChecked == true;
        template.ShowUrl = urlCheck.IsChecked == true;
        template.ShowTotp = totpCheck.IsChecked == true;
        // Fields are rebuilt from the rows in order, and rows whose trimmed name is empty are
        // dropped. For example, rows named "PIN", "" and " Note " produce the fields PIN and Note.
        template.Fields = fieldRows
            .Select(r => new EntryTemplateField {
                Name = r.Name.Text.Trim(),
                IsHidden = r.IsHidden.IsChecked == true
            })
            .Where(f => !string.IsNullOrEmpty(f.Name))
            .ToList();

        return template;

        // Adds one editable row to the panel and registers its controls in `fieldRows`. Both the
        // existing template fields and the add button use it.
        void AddFieldRow(string name, bool isHidden) {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameTextBox = new TextBox {
                PlaceholderText = Strings.Get("TemplateEditor_FieldNamePlaceholder"),
                Text = name
            };
            Grid.SetColumn(nameTextBox, 0);

            var hiddenCheck = new CheckBox {
                Content = Strings.Get("TemplateEditor_FieldHiddenCheckbox"),
                IsChecked = isHidden
            };
            Grid.SetColumn(hiddenCheck, 1);

            var removeButton = new Button {
                Content = Strings.Get("TemplateEditor_RemoveFieldButton")
            };
            Grid.SetColumn(removeButton, 2);
            removeButton.Click += (_, _) => {
                fieldsPanel.Children.Remove(row);
                // Finds the row to drop by the identity of its own name TextBox, because the tuple
                // holds no other unique key. This keeps the list and the panel in step.
                fieldRows.RemoveAll(r => ReferenceEquals(r.Name, nameTextBox));
            };

            row.Children.Add(nameTextBox);
            row.Children.Add(hiddenCheck);
            row.Children.Add(removeButton);
            fieldsPanel.Children.Add(row);
            fieldRows.Add((nameTextBox, hiddenCheck));
        }
    }
    /// <summary>
    /// `async void` is the usual form for an event handler. The master-password prompt appears only
    /// when a hidden value is about to be shown and the selected entry requires a reprompt. Hiding
    /// a value never prompts.
    /// </summary>
    private async void CustomEntryFieldRevealButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is CustomFieldItemViewModel custom)
        {
            // A cancelled or failed confirmation returns without changing anything, so the value
            // stays hidden.
            if (custom.IsHidden && ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true && !await ConfirmMasterPasswordAsync(Strings.Get("Dialog_MasterPasswordRequiredTitle"), Strings.Format("Dialog_RepromptRevealPassword", ViewModel.SelectedEntry.Title)))
                return;
            custom.IsHidden = !custom.IsHidden;
        }
    }

    /// <summary>
    /// Works with `IsRevealed` rather than `IsHidden`. It also pushes the new state straight into
    /// the matching PasswordBox's reveal mode.
    /// </summary>
    private async void UrlInlinePasswordReveal_Click(object sender, RoutedEventArgs e) {
        if (sender is not Button button ||
            button.Tag is not CustomFieldItemViewModel custom) {
            return;
        }

        // The prompt appears only when a hidden, unrevealed value is about to be shown on an entry
        // that requires a reprompt. Hiding it again, or a field that isn't hidden, needs no
        // confirmation.
        if (custom.IsHidden && !custom.IsRevealed && ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true &&
            !await ConfirmMasterPasswordAsync(Strings.Get("Dialog_MasterPasswordRequiredTitle"), Strings.Format("Dialog_RepromptRevealPassword", ViewModel.SelectedEntry.Title))) {
            return;
        }

        custom.IsRevealed = !custom.IsRevealed;
        // The PasswordBox is looked up among the children of the button's grandparent Grid. If the
        // layout doesn't match that shape, only the view-model flag changes.
        if (button.Parent is FrameworkElement rowParent &&
            rowParent.Parent is Grid passwordGrid) {
            var passwordBox = passwordGrid.Children.OfType<PasswordBox>().FirstOrDefault();
            if (passwordBox is not null) {
                passwordBox.PasswordRevealMode = custom.IsRevealed ? PasswordRevealMode.Visible : PasswordRevealMode.Hidden;
            }
        }
    }
}
