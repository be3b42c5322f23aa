/*
 * The built-in icons that entries and groups can show, grouped into categories, and the colour
 * presets of the icon picker. Path data is drawn in a 24 by 24 space.
 */
using System.Globalization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public static class IconCatalog
{
    public static IReadOnlyList<VaultIconDefinition> All { get; } =
    [
        new("key", "Key", "General", "M7 8a4 4 0 1 0 3.46 6H14v2h3v-2h3v-4h-9.54A4 4 0 0 0 7 8z"),
        new("folder", "Folder", "General", "M3 6a1 1 0 0 1 1-1h6l2 2h8a1 1 0 0 1 1 1v10a1 1 0 0 1-1 1H4a1 1 0 0 1-1-1z", "#E0A526"),
        new("star", "Star", "General", "M12 2l3 7h7l-5.5 4.5L18.5 21 12 16.5 5.5 21l2-7.5L2 9h7z", "#F2C94C"),
        new("lock", "Lock", "General", "M7 10V7a5 5 0 0 1 10 0v3h2v11H5V10zm2 0h6V7a3 3 0 0 0-6 0z"),
        new("note", "Note", "General", "M5 3h10l4 4v14H5zm3 7v2h8v-2zm0 4v2h8v-2z", "#8E8E93"),
        new("globe", "Website", "Accounts", "M12 3a9 9 0 1 0 0 18 9 9 0 0 0 0-18zm-7 8h14v2H5z", "#1E90FF"),
        new("email", "Email", "Accounts", "M3 5h18v14H3zm2 2v1l7 5 7-5V7z", "#D64541"),
        new("user", "User", "Accounts", "M12 4a4 4 0 1 0 0 8 4 4 0 0 0 0-8zM4 20a8 6 0 0 1 16 0z"),
        new("card", "Card", "Finance", "M2 6a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v12a2 2 0 0 1-2 2H4a2 2 0 0 1-2-2zm0 3v3h20V9z", "#2E7D32"),
        new("wifi", "Wi-Fi", "Devices", "M11 16h2v2h-2zM4 10l2 2a8.5 8.5 0 0 1 12 0l2-2a11.3 11.3 0 0 0-16 0z", "#7B61FF"),
        new("server", "Server", "Devices", "M4 4h16v6H4zm0 10h16v6H4z"),
        new("phone", "Phone", "Devices", "M7 2h10v20H7zm1 3v13h8V5z")
    ];

    public static IReadOnlyList<string> Categories { get; } = All.Select(i => i.Category).Distinct().ToList();

    public static IReadOnlyList<VaultIconColorPreset> ColorPresets { get; } =
    [
        new("Blue", "#1E90FF"),
        new("Green", "#2E7D32"),
        new("Red", "#D64541"),
        new("Orange", "#E67E22"),
        new("Yellow", "#F2C94C"),
        new("Purple", "#7B61FF"),
        new("Gray", "#8E8E93")
    ];

    public static VaultIconDefinition DefaultGroupIcon => All[1];

    /// <summary>Finds an icon by name ignoring case; a missing or unknown name gives the key icon.</summary>
    public static VaultIconDefinition Resolve(string? name)
        => All.FirstOrDefault(i => string.Equals(i.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>Turns "#abc", "abc" or "#aabbcc" into "#AABBCC"; anything else gives null.</summary>
    public static string? NormalizeColorHex(string? color)
    {
        var hex = color?.Trim().TrimStart('#') ?? string.Empty;
        if (hex.Length == 3)
        {
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        }

        return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? "#" + hex.ToUpperInvariant()
            : null;
    }
}
