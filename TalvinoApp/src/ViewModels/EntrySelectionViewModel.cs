/*
 * The multi-select state of the entry list: whether bulk selection is on, which entry ids are
 * chosen (they survive filtering, so hidden entries stay selected), and the labels that the
 * toolbar, the context menu and the summary pane show for that state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talvino.Core.Localization;

namespace Talvino.App.ViewModels;

public sealed class EntrySelectionViewModel : ObservableObject
{
    private readonly HashSet<Guid> _selectedIds = new();
    private bool _isMultiSelectMode;
    private bool _allVisibleSelected;

    public bool IsMultiSelectMode
    {
        get => _isMultiSelectMode;
        private set => SetProperty(ref _isMultiSelectMode, value);
    }

    public int SelectedCount => _selectedIds.Count;

    public bool HasSelection => _selectedIds.Count > 0;

    public string ExportButtonLabel => Strings.Format("MultiSelect_ExportSelectedFormat", SelectedCount);

    public string SelectionCountText => Strings.Format("MultiSelect_SelectedCountFormat", SelectedCount);

    public string ToggleVisibleLabel =>
        Strings.Get(_allVisibleSelected ? "MultiSelect_DeselectVisible" : "MultiSelect_SelectVisible");

    public string MultiSelectButtonTooltip =>
        Strings.Get(IsMultiSelectMode ? "MultiSelect_ExitMenu" : "MultiSelect_SelectMultipleMenu");

    public string RightPaneTitle => SelectionCountText;

    public string RightPaneSubtitle =>
        HasSelection ? Strings.Get("MultiSelect_SummaryHint") : Strings.Get("MultiSelect_NoEntriesSelected");

    public IReadOnlyList<Guid> GetSelectedIds() => _selectedIds.ToList();

    public void Enter(IEnumerable<Guid> initialIds)
    {
        _selectedIds.Clear();
        _selectedIds.UnionWith(initialIds);
        IsMultiSelectMode = true;
        RefreshLocalizedLabels();
    }

    public void Exit()
    {
        _selectedIds.Clear();
        IsMultiSelectMode = false;
        RefreshLocalizedLabels();
    }

    public void Clear()
    {
        _selectedIds.Clear();
        RefreshLocalizedLabels();
    }

    public void Toggle(Guid entryId)
    {
        if (!_selectedIds.Remove(entryId))
        {
            _selectedIds.Add(entryId);
        }

        RefreshLocalizedLabels();
    }

    /// <summary>
    /// Drops ids of entries that no longer exist in the vault.
    /// </summary>
    public void Prune(IReadOnlySet<Guid> existingIds)
    {
        if (_selectedIds.RemoveWhere(id => !existingIds.Contains(id)) > 0)
        {
            RefreshLocalizedLabels();
        }
    }

    /// <summary>
    /// Selects every visible entry, or, when all of them are already selected, deselects them.
    /// Selected entries outside the visible list are kept either way.
    /// </summary>
    public void ToggleAllVisible(IReadOnlyCollection<EntryListItemViewModel> visibleItems)
    {
        if (AreAllSelected(visibleItems))
        {
            _selectedIds.ExceptWith(visibleItems.Select(i => i.Id));
        }
        else
        {
            _selectedIds.UnionWith(visibleItems.Select(i => i.Id));
        }

        SyncVisibleItems(visibleItems);
    }

    /// <summary>
    /// Pushes the mode and each row's checked state into the visible rows.
    /// </summary>
    public void SyncVisibleItems(IReadOnlyCollection<EntryListItemViewModel> visibleItems)
    {
        foreach (var item in visibleItems)
        {
            item.IsMultiSelectMode = IsMultiSelectMode;
            item.IsMultiSelected = IsMultiSelectMode && _selectedIds.Contains(item.Id);
        }

        _allVisibleSelected = AreAllSelected(visibleItems);
        RefreshLocalizedLabels();
    }

    public void RefreshLocalizedLabels()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ExportButtonLabel));
        OnPropertyChanged(nameof(SelectionCountText));
        OnPropertyChanged(nameof(ToggleVisibleLabel));
        OnPropertyChanged(nameof(MultiSelectButtonTooltip));
        OnPropertyChanged(nameof(RightPaneTitle));
        OnPropertyChanged(nameof(RightPaneSubtitle));
    }

    private bool AreAllSelected(IReadOnlyCollection<EntryListItemViewModel> visibleItems) =>
        visibleItems.Count > 0 && visibleItems.All(i => _selectedIds.Contains(i.Id));
}
