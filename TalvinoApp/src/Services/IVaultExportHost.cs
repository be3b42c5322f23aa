/*
 * Defines what a window supplies for vault export: its native handle, a theme source and XAML root
 * for dialogs, master-password confirmation, notifications and info dialogs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Talvino.App.Services;

public interface IVaultExportHost
{
    nint WindowHandle { get; }

    FrameworkElement DialogThemeSource { get; }

    XamlRoot? XamlRoot { get; }

    Task<bool> ConfirmMasterPasswordAsync(string title, string message);

    void ShowNotification(string message, InfoBarSeverity severity = InfoBarSeverity.Informational, string? title = null);

    Task ShowInfoDialogAsync(string title, string message);
}
