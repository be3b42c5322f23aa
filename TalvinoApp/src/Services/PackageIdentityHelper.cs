/*
 * Tells whether the process runs with MSIX package identity.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Talvino.App.Services;

public static class PackageIdentityHelper
{
    private const int AppModelErrorNoPackage = 15700;

    public static bool HasPackageIdentity()
    {
        uint length = 0;
        // With a zero length and no buffer, a packaged process gets a buffer-too-small error
        // instead, so only the no-package code means the process is unpackaged.
        return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, StringBuilder? packageFullName);
}
