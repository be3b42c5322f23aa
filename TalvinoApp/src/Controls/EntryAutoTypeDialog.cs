/*
 * A dialog built in code for one entry's auto-type settings: whether auto-type is on for it, and
 * the pattern that a target window's title must match. The values are read after it closes.
 */
using Microsoft.UI.Xaml.Controls;
using Talvino.Core.Localization;

namespace Talvino.App.Controls;

public sealed class EntryAutoTypeDialog : ContentDialog
{
    private readonly CheckBox _enabledBox = new() { Content = Strings.Get("Entry_EnableAutoTypeForEntry"), IsChecked = true };
    private readonly TextBox _patternBox;

    public EntryAutoTypeDialog(string entryTitle, string? windowTitlePattern)
    {
        Title = Strings.Format("Entry_AutoTypeDialogTitleFormat", entryTitle);
        _patternBox = new TextBox
        {
            Header = Strings.Get("Entry_AutoTypeWindowPatternHeader"),
            PlaceholderText = Strings.Get("Entry_AutoTypeWindowPatternPlaceholder"),
            Text = windowTitlePattern ?? string.Empty,
        };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(_enabledBox);
        panel.Children.Add(_patternBox);
        Content = panel;
        PrimaryButtonText = Strings.Get("Common_ToSave");
        CloseButtonText = Strings.Get("Common_Cancel");
        DefaultButton = ContentDialogButton.Primary;
    }

    public bool IsAutoTypeEnabled
    {
        get => _enabledBox.IsChecked == true;
        set => _enabledBox.IsChecked = value;
    }

    public string WindowTitlePattern => _patternBox.Text.Trim();
}
