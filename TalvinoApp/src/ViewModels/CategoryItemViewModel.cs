/*
 * One category row of the sidebar: the group's name and icon, its direct entry count, whether it
 * is the active filter, and whether the sidebar is wide enough to show the name and count.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Talvino.Core.Models;

namespace Talvino.App.ViewModels;

public sealed class CategoryItemViewModel : ObservableObject
{
    private bool _isSelected;
    private bool _isSidebarExpanded;

    public CategoryItemViewModel(VaultGroup group, int entryCount, bool isSelected, bool isSidebarExpanded)
    {
        Group = group ?? throw new ArgumentNullException(nameof(group));
        EntryCount = entryCount;
        _isSelected = isSelected;
        _isSidebarExpanded = isSidebarExpanded;
    }

    public VaultGroup Group { get; }

    public Guid Id => Group.Id;

    public string Name => Group.Name;

    public string? IconName => Group.IconName;

    public int EntryCount { get; }

    public string EntryCountText => EntryCount.ToString();

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsSidebarExpanded
    {
        get => _isSidebarExpanded;
        set
        {
            if (SetProperty(ref _isSidebarExpanded, value))
            {
                OnPropertyChanged(nameof(SidebarContentHorizontalAlignment));
            }
        }
    }

    public HorizontalAlignment SidebarContentHorizontalAlignment =>
        IsSidebarExpanded ? HorizontalAlignment.Stretch : HorizontalAlignment.Center;
}
