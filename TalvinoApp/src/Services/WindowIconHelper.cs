/*
 * Sets the window's title bar and taskbar icon from an .ico beside the app, and does nothing when
 * that file is absent.
 */
using Microsoft.UI.Windowing;

namespace Talvino.App.Services;

internal static class WindowIconHelper
{
    /// <summary>
    /// Apply the app icon to the title bar (and taskbar button).
    /// </summary>
    public static void ApplyAppIcon(AppWindow appWindow)
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "talvino.ico");
        if (File.Exists(iconPath))
            appWindow.SetIcon(iconPath);
    }
}
