/*
 * One row of the entry list. The main view model patches title, username, icon and TOTP flag in
 * place after edits, and the selection view model sets the two multi-select flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.App.ViewModels;

public sealed class EntryListItemViewModel : ObservableObject
{
    private string _title;
    private string _username;
    private string? _iconName;
    private string? _iconColor;
    private bool _hasTotp;
    private bool _isMultiSelected;
    private bool _isMultiSelectMode;

    public EntryListItemViewModel(VaultEntry entry, string categoryName, bool showCategoryBadge)
    {
        Entry = entry ?? throw new ArgumentNullException(nameof(entry));
        // A blank or whitespace-only title shows as the localized unnamed label; the Title setter
        // stores whatever it is given, without that substitution.
        _title = string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_Unnamed") : entry.Title;
        _username = entry.Username;
        _iconName = entry.IconName;
        _iconColor = entry.IconColor;
        // A whitespace-only secret counts as no TOTP.
        _hasTotp = !string.IsNullOrWhiteSpace(entry.TotpSecret);
        CategoryName = categoryName;
        // The chip shows only when the caller asks for it and the category name is non-empty; both
        // values are fixed at construction.
        ShowCategoryChip = showCategoryBadge && !string.IsNullOrEmpty(categoryName);
    }

    public VaultEntry Entry { get; }

    /// <summary>
    /// Id and IsFavorite are read live from Entry and raise no change notice, unlike the patched
    /// fields below, which are copies.
    /// </summary>
    public Guid Id => Entry.Id;

    public bool IsFavorite => Entry.IsFavorite;

    public string CategoryName { get; }

    public bool ShowCategoryChip { get; }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Username
    {
        get => _username;
        set
        {
            // SetProperty returns true only on a real change, so HasUsername is re-announced only
            // then.
            if (SetProperty(ref _username, value))
            {
                OnPropertyChanged(nameof(HasUsername));
            }
        }
    }

    public bool HasUsername => !string.IsNullOrEmpty(Username);

    public string? IconName
    {
        get => _iconName;
        set => SetProperty(ref _iconName, value);
    }

    public string? IconColor
    {
        get => _iconColor;
        set => SetProperty(ref _iconColor, value);
    }

    public bool HasTotp
    {
        get => _hasTotp;
        set => SetProperty(ref _hasTotp, value);
    }

    /// <summary>
    /// Set by EntrySelectionViewModel.SyncVisibleItems, which keeps it false whenever multi-select
    /// mode is off.
    /// </summary>
    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        set => SetProperty(ref _isMultiSelected, value);
    }

    public bool IsMultiSelectMode
    {
        get => _isMultiSelectMode;
        set => SetProperty(ref _isMultiSelectMode, value);
    }
}
