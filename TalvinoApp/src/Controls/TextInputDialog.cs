/*
 * A dialog built in code that asks for one secret, and for its confirmation once a placeholder for
 * the second box is set (as the new-PIN prompt does). The typed values are read after it closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Talvino.App.Controls;

public sealed class TextInputDialog : ContentDialog
{
    private readonly PasswordBox _primaryBox;
    private readonly PasswordBox _secondaryBox = new() { Visibility = Visibility.Collapsed };

    public TextInputDialog(
        string title,
        string description,
        string primaryText,
        string primaryPlaceholder,
        string confirmButtonText,
        string cancelButtonText)
    {
        Title = title;
        _primaryBox = new PasswordBox { Header = primaryText, PlaceholderText = primaryPlaceholder };
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_primaryBox);
        panel.Children.Add(_secondaryBox);
        Content = panel;
        PrimaryButtonText = confirmButtonText;
        CloseButtonText = cancelButtonText;
        DefaultButton = ContentDialogButton.Primary;
    }

    public string SecondaryPlaceholder
    {
        get => _secondaryBox.PlaceholderText;
        set
        {
            _secondaryBox.PlaceholderText = value;
            _secondaryBox.Visibility = Visibility.Visible;
        }
    }

    public string PrimaryText => _primaryBox.Password;

    public string SecondaryText => _secondaryBox.Password;
}
