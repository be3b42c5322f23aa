/*
 * Handles launch. A launch that fails the single-instance check exits at once. Otherwise it loads
 * the saved settings, applies their language, builds the main window shown or hidden, and routes
 * later activation requests to restore that window from the tray.
 */
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Talvino.App.Services;
using Talvino.Core.Localization;
using Talvino.Core.Services;

namespace Talvino.App;

public partial class App : Application
{
    private MainWindow? _window;
    private readonly SingleInstanceService _singleInstance = new();

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // When this returns false, the process exits before any settings are read or any window is
        // created.
        if (!_singleInstance.TryAcquireOrSignalExisting())
        {
            Exit();
            return;
        }

        var settings = new AppSettingsService(
            null,
            WindowsHelloService.ProtectBytes,
            WindowsHelloService.UnprotectBytes);
        Strings.SetLanguage(settings.Load().Language);

        // Matching ignores case, so "--MINIMIZED" also counts; a startup-task activation has the
        // same effect.
        var startMinimized = Environment.GetCommandLineArgs().Any(arg => string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase))
            || IsLaunchedByStartupTask();
        _window = new MainWindow(startMinimized);

        _singleInstance.ActivationRequested += (_, _) =>
            _window?.DispatcherQueue.TryEnqueue(() => _window!.RestoreFromTray());

        // Closing the main window ends the single-instance service's lifetime.
        _window.Closed += (_, _) => _singleInstance.Dispose();

        if (!startMinimized)
        {
            _window.Activate();
        }
    }

    private static bool IsLaunchedByStartupTask()
    {
        // Without package identity there is no activation query, so the method returns false.
        if (!PackageIdentityHelper.HasPackageIdentity())
        {
            return false;
        }

        try
        {
            var activation = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
            return activation.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.StartupTask;
        }
        catch
        {
            return false;
        }
    }
}
