/*
 * Builds the right-click menus for the vault tree and entry list, one each for a folder,
 * favourites, a multi-selection and a single entry. Each method creates a fresh MenuFlyout and
 * fills it with localized items and separators. It wires each item's Click to a callback from the
 * caller, so the factory itself changes no vault state. Labels, icons and enabled flags are read
 * from the passed values once, when the menu is built, so a flyout shows the state from that
 * moment.
 */
using Microsoft.UI.Xaml.Controls;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;

namespace Talvino.App.Services;

/// <summary>
/// Builds tree context menus using platform <see cref="MenuFlyout"/> (not WinUIEx.ContextMenuExtensions)
/// so item alignment matches other flyouts in the main window.
/// </summary>
public static class VaultContextMenuFactory
{
    /// <summary>
    /// Items run export, separator, change icon, rename, separator, delete. The category is read
    /// only for its entry count, and no callback runs until its item is clicked.
    /// </summary>
    public static MenuFlyout CreateCategoryMenu(
        CategoryItemViewModel category,
        Func<Task> onChangeIcon,
        Func<Task> onRename,
        Func<Task> onExport,
        Func<Task> onDelete)
    {
        var flyout = new MenuFlyout();

        // Export is disabled for an empty folder (EntryCount 0), so the user cannot reach the
        // coordinator's empty-scope notice from this menu.
        var exportItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Nav_ExportCategory"),
            Icon = new FontIcon { Glyph = "\uEDE1" }, // Export, Segoe Fluent Icons
            IsEnabled = category.EntryCount > 0
        };
        // The async lambda ignores sender and args and awaits the callback, so the click handler
        // hands control back to the UI loop while the export runs.
        exportItem.Click += async (_, _) => await onExport();
        flyout.Items.Add(exportItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var changeIconItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Nav_ChangeCategoryIcon"),
            Icon = new FontIcon { Glyph = "\uE771" } // Personalize
        };
        changeIconItem.Click += async (_, _) => await onChangeIcon();
        flyout.Items.Add(changeIconItem);

        var renameItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Nav_RenameCategory"),
            Icon = new FontIcon { Glyph = "\uE8AC" } // Rename
        };
        renameItem.Click += async (_, _) => await onRename();
        flyout.Items.Add(renameItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var deleteItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Nav_DeleteCategory"),
            Icon = new FontIcon { Glyph = "\uE74D" } // Delete
        };
        deleteItem.Click += async (_, _) => await onDelete();
        flyout.Items.Add(deleteItem);

        return flyout;
    }

    /// <summary>
    /// Holds a single export item. The caller decides whether favourites exist and passes that in,
    /// so the flyout never counts them itself.
    /// </summary>
    public static MenuFlyout CreateFavoritesMenu(bool hasFavorites, Func<Task> onExport)
    {
        var flyout = new MenuFlyout();

        var exportItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Nav_ExportFavorites"),
            Icon = new FontIcon { Glyph = "\uEDE1" }, // Export
            IsEnabled = hasFavorites
        };
        exportItem.Click += async (_, _) => await onExport();
        flyout.Items.Add(exportItem);

        return flyout;
    }

    /// <summary>
    /// The export and toggle labels come from the selection view model rather than resource keys,
    /// so their wording reflects the selection when the menu was built. Export needs at least one
    /// selected entry, while toggle and exit set no enabled condition and stay enabled.
    /// </summary>
    public static MenuFlyout CreateMultiSelectEntryMenu(
        EntrySelectionViewModel selection,
        Func<Task> onExportSelected,
        Action onToggleSelectAll,
        Action onExitMultiSelect)
    {
        var flyout = new MenuFlyout();

        var exportItem = new MenuFlyoutItem
        {
            Text = selection.ExportButtonLabel,
            Icon = new FontIcon { Glyph = "\uEDE1" }, // Export
            IsEnabled = selection.HasSelection
        };
        exportItem.Click += async (_, _) => await onExportSelected();
        flyout.Items.Add(exportItem);

        var toggleVisibleItem = new MenuFlyoutItem
        {
            Text = selection.ToggleVisibleLabel,
            Icon = new FontIcon { Glyph = "\uE8B3" } // Checkbox / select
        };
        toggleVisibleItem.Click += (_, _) => onToggleSelectAll();
        flyout.Items.Add(toggleVisibleItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var exitItem = new MenuFlyoutItem
        {
            Text = Strings.Get("MultiSelect_ExitMenu"),
            Icon = new FontIcon { Glyph = "\uE711" } // Cancel
        };
        exitItem.Click += (_, _) => onExitMultiSelect();
        flyout.Items.Add(exitItem);

        return flyout;
    }

    /// <summary>
    /// Groups are: copy username and password; favourite and edit; multi-select and QR export;
    /// delete. Separators split the groups, and only the QR export callback is awaited.
    /// </summary>
    public static MenuFlyout CreateSingleEntryMenu(
        EntryListItemViewModel item,
        Action onCopyUsername,
        Action onCopyPassword,
        Action onToggleFavorite,
        Action onEdit,
        Action onSelectMultiple,
        Func<Task> onExportQr,
        Action onDelete)
    {
        var flyout = new MenuFlyout();

        // Each copy item is disabled when its field is null or empty, so an entry with a password
        // but no username offers only the password copy.
        var copyUsernameItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Entry_CopyUsernameTooltip"),
            Icon = new FontIcon { Glyph = "\uE8C8" }, // Copy
            IsEnabled = !string.IsNullOrEmpty(item.Entry.Username)
        };
        copyUsernameItem.Click += (_, _) => onCopyUsername();
        flyout.Items.Add(copyUsernameItem);

        var copyPasswordItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Entry_CopyPasswordTooltip"),
            Icon = new FontIcon { Glyph = "\uE8D7" }, // Permissions
            IsEnabled = !string.IsNullOrEmpty(item.Entry.Password)
        };
        copyPasswordItem.Click += (_, _) => onCopyPassword();
        flyout.Items.Add(copyPasswordItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        // Text and glyph both switch on IsFavorite: a favourite shows the remove label and a
        // non-favourite the add label. The same callback serves both directions.
        var favoriteItem = new MenuFlyoutItem
        {
            Text = item.IsFavorite
                ? Strings.Get("Main_RemoveFromFavorites")
                : Strings.Get("Main_AddToFavorites"),
            Icon = new FontIcon { Glyph = item.IsFavorite ? "\uE734" : "\uE735" } // Favorite / FavoriteFill
        };
        favoriteItem.Click += (_, _) => onToggleFavorite();
        flyout.Items.Add(favoriteItem);

        var editItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Entry_EditButton"),
            Icon = new FontIcon { Glyph = "\uE70F" } // Edit
        };
        editItem.Click += (_, _) => onEdit();
        flyout.Items.Add(editItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var selectMultipleItem = new MenuFlyoutItem
        {
            Text = Strings.Get("MultiSelect_SelectMultipleMenu"),
            Icon = new FontIcon { Glyph = "\uE762" } // MultiSelect
        };
        selectMultipleItem.Click += (_, _) => onSelectMultiple();
        flyout.Items.Add(selectMultipleItem);

        var exportQrItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Entry_ExportQrTooltip"),
            Icon = new FontIcon { Glyph = "\uED14" } // QRCode
        };
        exportQrItem.Click += async (_, _) => await onExportQr();
        flyout.Items.Add(exportQrItem);

        flyout.Items.Add(new MenuFlyoutSeparator());

        // Delete has no enabled condition and calls onDelete straight from the click, with no
        // prompt in this factory.
        var deleteItem = new MenuFlyoutItem
        {
            Text = Strings.Get("Entry_DeleteEntry"),
            Icon = new FontIcon { Glyph = "\uE74D" } // Delete
        };
        deleteItem.Click += (_, _) => onDelete();
        flyout.Items.Add(deleteItem);

        return flyout;
    }
}
