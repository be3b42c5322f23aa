/*
 * Tests drive the browser bridge the way a paired extension would, plus two pure key-mapping
 * helpers. SendAsync opens a fresh named-pipe connection per request, writes one JSON line and
 * reads one JSON line back, so each call is a full round trip. The bridge test must run its steps
 * in order: it creates and unlocks a vault, seeds one entry, starts the bridge, and only then
 * sends requests. The last request in it depends on the earlier lock_vault. The two hotkey and
 * auto-type tests share no state with it.
 */
using System.IO.Pipes;
using System.Text.Json;
using Talvino.App.Services;
using Talvino.App.ViewModels;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.Tests;

/// <summary>
/// The browser bridge as a paired extension reaches it (one JSON line each way over the pipe), and
/// the auto-type hotkey and key mappings.
/// </summary>
// Tests that point XDG_DATA_HOME at their own folder run one at a time.
[Collection("Vault folder")]
public class BrowserBridgeTests
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so requests and
    /// responses use the same casing as the bridge's JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Sends one request and returns the first line the bridge writes back, deserialized. The pipe,
    /// reader and writer are disposed when it returns, so no connection is reused between requests.
    /// </summary>
    private static async Task<BrowserBridgeResponse> SendAsync(string pipeName, BrowserBridgeRequest request)
    {
        // Server name "." means the local machine. Asynchronous options are needed for the awaited
        // connect, write and read below.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Fails after 5000 ms if the bridge is not listening, instead of hanging the test.
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe);
        // AutoFlush pushes the request line onto the pipe at once. Without it the line could stay
        // buffered and ReadLineAsync below would wait for a reply that never comes.
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, Json));
        return JsonSerializer.Deserialize<BrowserBridgeResponse>((await reader.ReadLineAsync())!, Json)!;
    }

    [Fact]
    public async Task Bridge_refuses_an_unpaired_client_and_answers_a_paired_one()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("talvino-").FullName);
        var vm = new MainViewModel();
        Assert.True(await vm.CreateOrUnlockAsync("master password 1", "master password 1"));
        Assert.True((await vm.SaveOrUpdateBrowserEntryAsync(null, "Example", "https://example.com", "ann", "Secret-1!")).Success);

        var pipeName = "talvino-test-" + Guid.NewGuid().ToString("N");
        // Runs handed work directly on the calling thread. vm.Lock is passed so that the
        // lock_vault request really locks this view model. The first callback throws, so any path
        // that reaches it fails the test. A GUID-based pipe name keeps test runs from colliding.
        using var bridge = new BrowserBridgeService(vm, _ => throw new InvalidOperationException(), _ => Task.FromResult(false), () => { }, vm.Lock, work => work(), pipeName);
        // Only a hash of the token is registered. The request sends the raw token, and "wrong"
        // hashes to something else, so it is refused.
        bridge.SetPairedClients([new PairedBrowserClient { ClientId = "ext-1", TokenHashHex = BrowserBridgeService.HashToken("token-1") }]);
        bridge.Start();

        var unpaired = await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "1", Action = "find_matches", ClientId = "ext-1", SessionToken = "wrong", Url = "https://example.com/login" });
        Assert.Equal(BrowserBridgeErrors.PairingRequired, unpaired.ErrorCode);

        var found = await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "2", Action = "find_matches", ClientId = "ext-1", SessionToken = "token-1", Url = "https://example.com/login" });
        Assert.True(found.Ok);
        Assert.Equal("ann", Assert.Single(found.Matches!).Username);

        var generated = await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "3", Action = "generate_password", ClientId = "ext-1", SessionToken = "token-1", Length = 24 });
        Assert.Equal(24, generated.Password!.Length);
        // A requested length of 4 is raised to 8, which the test expects as the floor.
        var tooShort = await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "3b", Action = "generate_password", ClientId = "ext-1", SessionToken = "token-1", Length = 4 });
        Assert.Equal(8, tooShort.Password!.Length);

        // Two updates in a row build history: each save pushes the previous password.
        foreach (var password in new[] { "Secret-2!", "Secret-3!" })
        {
            var updated = await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "5", Action = "save_or_update_entry", ClientId = "ext-1", SessionToken = "token-1", EntryId = found.Matches![0].Id, Password = password });
            Assert.True(updated.Ok);
        }

        var history = vm.GetAllEntries().Single().PasswordHistory.Select(h => h.Password);
        // Newest first. After saving Secret-2 and then Secret-3, history holds Secret-2 and
        // Secret-1, and the current Secret-3 is not in it.
        Assert.Equal(["Secret-2!", "Secret-1!"], history);

        Assert.True((await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "6", Action = "lock_vault", ClientId = "ext-1", SessionToken = "token-1" })).Ok);
        // Pairing still succeeds here, but the vault is locked, so the bridge reports VaultLocked
        // rather than PairingRequired.
        var locked = await SendAsync(pipeName, new BrowserBridgeRequest { RequestId = "4", Action = "get_credentials", ClientId = "ext-1", SessionToken = "token-1", EntryId = found.Matches![0].Id });
        Assert.Equal(BrowserBridgeErrors.VaultLocked, locked.ErrorCode);
    }

    [Fact]
    public void Recorded_hotkey_maps_to_modifiers_and_virtual_key()
    {
        Assert.True(GlobalHotkeyService.TryParse("Ctrl+Shift+A", out var modifiers, out var key));
        // Ctrl and Shift combine as the OR of their bits, 0x2 | 0x4 = 0x6. The key is the letter's
        // character code.
        Assert.Equal((0x2u | 0x4u, (uint)'A'), (modifiers, key));
        Assert.True(GlobalHotkeyService.TryParse("Alt+F12", out modifiers, out key));
        Assert.Equal((0x1u, 0x7Bu), (modifiers, key));
        // A key with no modifier is rejected, as is more than one non-modifier key.
        Assert.False(GlobalHotkeyService.TryParse("A", out _, out _));
        Assert.False(GlobalHotkeyService.TryParse("Ctrl+A+B", out _, out _));
    }

    [Fact]
    public void Auto_type_keys_map_to_virtual_keys_with_arrows_and_delete_extended()
    {
        // The second value is the extended-key flag. Tab and Enter clear it, while arrows and
        // Delete set it.
        Assert.Equal((0x09, false), InputSimulator.VirtualKeyFor(AutoTypeKey.Tab));
        Assert.Equal((0x0D, false), InputSimulator.VirtualKeyFor(AutoTypeKey.Enter));
        Assert.Equal((0x25, true), InputSimulator.VirtualKeyFor(AutoTypeKey.Left));
        Assert.Equal((0x2E, true), InputSimulator.VirtualKeyFor(AutoTypeKey.Delete));
    }
}
