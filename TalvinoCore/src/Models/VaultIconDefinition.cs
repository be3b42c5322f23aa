/*
 * Immutable records for a named, categorised icon path and for colour presets.
 */
namespace Talvino.Core.Models;

public sealed record VaultIconDefinition(
    string Name,
    string DisplayName,
    string Category,
    string PathData,
    string? DefaultColorHex = null);

public sealed record VaultIconColorPreset(string Name, string Hex);
