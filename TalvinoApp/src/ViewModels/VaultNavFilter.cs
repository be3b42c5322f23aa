/*
 * Lists the vault list filters: all entries, favorites, or entries by category.
 */
namespace Talvino.App.ViewModels;

public enum VaultNavFilter
{
    All,
    Favorites,
    Category
}
