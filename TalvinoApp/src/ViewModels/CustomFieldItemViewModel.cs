/*
 * One custom field of the selected entry in the editor. Name, value and hidden flag write straight
 * through to the CustomField model; the reveal state, the reveal countdown and the name-edit state
 * live only here. Copy, which needs the app's clipboard, is in CustomFieldItemViewModel.Clipboard.cs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.App.ViewModels;

public sealed partial class CustomFieldItemViewModel : ObservableObject
{
    /// <summary>
    /// How long a revealed hidden field stays shown when no auto-clear time is configured.
    /// </summary>
    public const int FieldRevealSeconds = 30;

    private bool _isRevealed;
    private bool _isEditingName;
    private int _secondsRemaining = FieldRevealSeconds;
    private string _nameBeforeEdit = string.Empty;

    public CustomFieldItemViewModel(CustomField field)
    {
        Model = field ?? throw new ArgumentNullException(nameof(field));
    }

    public CustomField Model { get; }

    public string Name
    {
        get => Model.Name;
        set
        {
            if (SetProperty(Model.Name, value ?? string.Empty, Model, (m, v) => m.Name = v))
            {
                OnPropertyChanged(nameof(Label));
            }
        }
    }

    public string Value
    {
        get => Model.Value;
        set
        {
            if (SetProperty(Model.Value, value ?? string.Empty, Model, (m, v) => m.Value = v))
            {
                OnPropertyChanged(nameof(DisplayValue));
            }
        }
    }

    public string Label => string.IsNullOrWhiteSpace(Name) ? Strings.Get("CustomField_DefaultLabel") : Name;

    public bool IsHidden
    {
        get => Model.IsHidden;
        set
        {
            if (SetProperty(Model.IsHidden, value, Model, (m, v) => m.IsHidden = v))
            {
                // A field that becomes visible drops its reveal state with it.
                if (!value)
                {
                    IsRevealed = false;
                }

                NotifyDisplayChanged();
            }
        }
    }

    public bool IsRevealed
    {
        get => _isRevealed;
        set
        {
            if (SetProperty(ref _isRevealed, value))
            {
                NotifyDisplayChanged();
            }
        }
    }

    public int SecondsRemaining
    {
        get => _secondsRemaining;
        set => SetProperty(ref _secondsRemaining, value);
    }

    public bool IsPlain => !IsHidden;

    public bool IsMasked => IsHidden && !IsRevealed;

    public string DisplayValue => IsMasked ? new string('•', 8) : Value;

    public string RevealGlyph => IsRevealed ? "\uED1A" : "\uE7B3";

    public string RevealTooltip => Strings.Get(IsRevealed ? "CustomField_HideValueTooltip" : "CustomField_RevealValueTooltip");

    public string HideToggleGlyph => IsHidden ? "\uE72E" : "\uE785";

    public string HideToggleTooltip => Strings.Get(IsHidden ? "CustomField_MarkVisibleTooltip" : "CustomField_MarkHiddenTooltip");

    public bool IsEditingName
    {
        get => _isEditingName;
        private set
        {
            if (SetProperty(ref _isEditingName, value))
            {
                OnPropertyChanged(nameof(IsDisplayName));
            }
        }
    }

    public bool IsDisplayName => !IsEditingName;

    public void BeginNameEdit()
    {
        _nameBeforeEdit = Name;
        IsEditingName = true;
    }

    /// <summary>
    /// The name is already bound two-way, so committing only trims it and leaves edit mode.
    /// </summary>
    public void CommitNameEdit()
    {
        Name = Name.Trim();
        IsEditingName = false;
    }

    public void CancelNameEdit()
    {
        Name = _nameBeforeEdit;
        IsEditingName = false;
    }

    private void NotifyDisplayChanged()
    {
        OnPropertyChanged(nameof(IsPlain));
        OnPropertyChanged(nameof(IsMasked));
        OnPropertyChanged(nameof(DisplayValue));
        OnPropertyChanged(nameof(RevealGlyph));
        OnPropertyChanged(nameof(RevealTooltip));
        OnPropertyChanged(nameof(HideToggleGlyph));
        OnPropertyChanged(nameof(HideToggleTooltip));
    }
}
