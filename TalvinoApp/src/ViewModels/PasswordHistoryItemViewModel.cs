/*
 * One earlier password of the selected entry, masked until the user reveals it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talvino.Core.Models;

namespace Talvino.App.ViewModels;

public sealed class PasswordHistoryItemViewModel : ObservableObject
{
    private bool _isRevealed;

    public PasswordHistoryItemViewModel(PasswordHistoryEntry entry)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
    }

    public PasswordHistoryEntry Entry { get; }

    public bool IsRevealed
    {
        get => _isRevealed;
        set
        {
            if (SetProperty(ref _isRevealed, value))
            {
                // DisplayPassword is derived from IsRevealed, so bindings need this extra notice
                // when the flag flips.
                OnPropertyChanged(nameof(DisplayPassword));
            }
        }
    }

    /// <summary>
    /// The mask is always eight dots, whatever the password's length.
    /// </summary>
    public string DisplayPassword => IsRevealed ? Entry.Password : new string('•', 8);

    /// <summary>
    /// Converted to local time and formatted with the current culture's short date and time
    /// pattern.
    /// </summary>
    public string ChangedAtText => Entry.ChangedAt.ToLocalTime().ToString("g");
}
