/*
 * Protection of local secrets for the current Windows user (DPAPI), used for the protected parts
 * of the settings file.
 */
using System.Security.Cryptography;

namespace Talvino.App.Services;

public sealed class WindowsHelloService
{
    private static readonly byte[] Entropy = "Talvino.Settings"u8.ToArray();

    public static byte[] ProtectBytes(byte[] data) =>
        ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

    public static byte[] UnprotectBytes(byte[] data) =>
        ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
}
