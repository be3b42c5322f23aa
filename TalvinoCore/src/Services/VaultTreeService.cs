/*
 * Folder operations on a vault: lookup by id, removal, the flat list for the group picker, and
 * lifting folders that older vaults nested inside others up to the top level.
 */
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class VaultTreeService
{
    public VaultGroup? FindGroupById(IEnumerable<VaultGroup> groups, Guid groupId)
    {
        foreach (var group in groups)
        {
            if (group.Id == groupId) return group;
            var child = FindGroupById(group.Children, groupId);
            if (child is not null) return child;
        }

        return null;
    }

    /// <summary>
    /// Removes the folder and its subfolders. Their entries are deleted, or with
    /// <paramref name="deleteEntries"/> false kept without a folder. False when no such folder exists.
    /// </summary>
    public bool RemoveGroup(VaultData vault, Guid groupId, bool deleteEntries)
    {
        ArgumentNullException.ThrowIfNull(vault);
        var group = FindGroupById(vault.Groups, groupId);
        if (group is null) return false;

        RemoveFrom(vault.Groups, group);
        var removedIds = Flatten([group]).Select(g => g.Id).ToHashSet();
        if (deleteEntries)
        {
            vault.Entries.RemoveAll(e => e.GroupId is { } id && removedIds.Contains(id));
        }
        else
        {
            foreach (var entry in vault.Entries.Where(e => e.GroupId is { } id && removedIds.Contains(id)))
            {
                entry.GroupId = null;
            }
        }

        return true;
    }

    public List<GroupOption> FlattenGroups(IEnumerable<VaultGroup> groups)
        => Flatten(groups.OrderBy(g => g.SortIndex)).Select(g => new GroupOption(g.Id, g.Name)).ToList();

    /// <summary>
    /// Moves nested folders to the top level after their parent, keeping every entry's folder id.
    /// </summary>
    public void FlattenLegacyNestedGroups(VaultData vault)
    {
        ArgumentNullException.ThrowIfNull(vault);
        if (vault.Groups.All(g => g.Children.Count == 0)) return;

        var flat = Flatten(vault.Groups.OrderBy(g => g.SortIndex)).ToList();
        for (var i = 0; i < flat.Count; i++)
        {
            flat[i].Children = new();
            flat[i].SortIndex = i;
        }

        vault.Groups = flat;
    }

    private static IEnumerable<VaultGroup> Flatten(IEnumerable<VaultGroup> groups)
        => groups.SelectMany(g => new[] { g }.Concat(Flatten(g.Children.OrderBy(c => c.SortIndex))));

    private static bool RemoveFrom(List<VaultGroup> groups, VaultGroup target)
        => groups.Remove(target) || groups.Any(g => RemoveFrom(g.Children, target));
}
