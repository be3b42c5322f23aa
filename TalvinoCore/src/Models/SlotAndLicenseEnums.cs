/*
 * Enums for the vault slot kind and the license mode.
 */
namespace Talvino.Core.Models;

public enum VaultSlotKind
{
    Primary,
    Duress
}

public enum LicenseMode
{
    Shareware,
    Licensed
}
