using System.Text;
using Talvino.App.Services;
using Talvino.Core.Models;

namespace Talvino.Tests;

/// <summary>The app's settings file and its single-instance signal, as App and MainWindow use them.</summary>
// The single-instance pipe shares the thread pool with the bridge test; they run one at a time.
[Collection("Vault folder")]
public class AppServicesTests
{
    [Fact]
    public void Settings_round_trip_and_keep_paired_clients_only_in_protected_form()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("talvino-").FullName, "settings.json");
        // The app hands in DPAPI; here a reversible byte flip stands in for it.
        static byte[] Flip(byte[] data) => data.Select(b => (byte)~b).ToArray();
        var service = new AppSettingsService(path, Flip, Flip);
        var settings = service.Load();
        settings.Language = "pl";
        settings.AutoLockIdleMinutes = 5;
        settings.PairedBrowserClients.Add(new PairedBrowserClient { ClientId = "client-1", TokenHashHex = "ABCDEF0123" });

        service.Save(settings);
        var loaded = new AppSettingsService(path, Flip, Flip).Load();

        Assert.Equal("pl", loaded.Language);
        Assert.Equal(5, loaded.AutoLockIdleMinutes);
        Assert.Equal("ABCDEF0123", Assert.Single(loaded.PairedBrowserClients).TokenHashHex);
        Assert.DoesNotContain("ABCDEF0123", File.ReadAllText(path, Encoding.UTF8));
    }

    [Fact]
    public void Settings_fall_back_to_defaults_for_a_broken_file_and_out_of_range_values()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("talvino-").FullName, "settings.json");
        File.WriteAllText(path, "{ not json");
        var service = new AppSettingsService(path, b => b, b => b);
        Assert.Equal(15, service.Load().AutoLockIdleMinutes);

        File.WriteAllText(path, """{ "ThemeMode": "dark", "AutoLockIdleMinutes": 0, "ProtectedPairedBrowserClients": "not base64!" }""");
        var loaded = service.Load();

        Assert.Equal("Dark", loaded.ThemeMode);
        Assert.Equal(1, loaded.AutoLockIdleMinutes);
        Assert.Empty(loaded.PairedBrowserClients);
    }

    [Fact]
    public void A_second_start_signals_the_running_instance_and_exits()
    {
        var first = new SingleInstanceService();
        Assert.True(first.TryAcquireOrSignalExisting());
        var activated = new ManualResetEventSlim();
        first.ActivationRequested += (_, _) => activated.Set();

        var second = new SingleInstanceService();
        Assert.False(second.TryAcquireOrSignalExisting());

        Assert.True(activated.Wait(TimeSpan.FromSeconds(10)));
        first.Dispose();
    }
}
