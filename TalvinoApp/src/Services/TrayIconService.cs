/*
 * The notification-area icon (H.NotifyIcon): present while the tray setting is on, with a tooltip
 * that tells whether the vault is locked. A click or the menu's first item brings the window back;
 * its exit item closes the app.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Talvino.Core.Localization;

namespace Talvino.App.Services;

public sealed class TrayIconService
{
    private const uint ImageIcon = 1;
    private const uint LoadFromFile = 0x10;
    private const nint ApplicationIconId = 32512;

    /// <summary>
    /// Built once here; SetVisible only adds it to and removes it from the notification area, so
    /// the menu and mouse handler set up in the constructor carry over when the icon is hidden and
    /// shown again.
    /// </summary>
    private readonly TrayIconWithContextMenu _icon = new("Talvino.TrayIcon");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern nint LoadIcon(nint instance, nint name);

    public TrayIconService(DispatcherQueue dispatcherQueue, Action restore, Action exit)
    {
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "talvino.ico");
        // The 16×16 icon comes from Assets/talvino.ico; if that file is missing or LoadImage
        // returns 0, the next line falls back to the stock application icon from LoadIcon.
        var icon = File.Exists(iconPath) ? LoadImage(0, iconPath, ImageIcon, 16, 16, LoadFromFile) : 0;
        _icon.Icon = icon != 0 ? icon : LoadIcon(0, ApplicationIconId);
        _icon.ToolTip = "Talvino";
        // Both menu items and the click handler queue restore and exit on the given
        // DispatcherQueue, so those callbacks run on that queue's thread; when TryEnqueue fails,
        // the action is dropped.
        _icon.ContextMenu = new PopupMenu
        {
            Items =
            {
                new PopupMenuItem("Talvino", (_, _) => dispatcherQueue.TryEnqueue(() => restore())),
                new PopupMenuItem(Strings.Get("Tray_Exit"), (_, _) => dispatcherQueue.TryEnqueue(() => exit())),
            },
        };
        _icon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            // Only the kind of mouse event is used; the pointer position is discarded.
            args.Deconstruct(out var mouseEvent, out System.Drawing.Point _);
            // A left-button release or a double click restores the window; a right-button release
            // opens the menu, which has to be shown by this call.
            if (mouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick)
            {
                dispatcherQueue.TryEnqueue(() => restore());
            }
            else if (mouseEvent is MouseEvent.IconRightMouseUp)
            {
                _icon.ShowContextMenu();
            }
        };
    }

    public void SetVisible(bool visible)
    {
        // The IsCreated checks make repeated calls with the same value do nothing.
        if (visible && !_icon.IsCreated)
        {
            _icon.Create();
        }
        else if (!visible && _icon.IsCreated)
        {
            _icon.Remove();
        }
    }

    public void SetUnlockedState(bool unlocked)
    {
        // Nothing changes while the icon is not in the notification area.
        if (_icon.IsCreated)
        {
            _icon.UpdateToolTip(unlocked ? "Talvino" : $"Talvino – {Strings.Get("Vm_VaultLocked")}");
        }
    }
}
