/*
 * The local bridge that answers a paired browser extension: a named pipe on which each connection
 * carries one JSON request line and gets one JSON response line. Pairing, the master password
 * re-prompt and bringing the window up go to the window through the callbacks; the other actions
 * are answered from the view model, on the window's thread through runOnUi. Every action but pair,
 * get_status, launch_app and request_unlock needs a paired client's session token, and those that
 * read or change entries need the vault unlocked.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Talvino.App.ViewModels;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.App.Services;

public sealed class BrowserBridgeService : IDisposable
{
    public const string DefaultPipeName = "Talvino.BrowserBridge";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on
    /// reading, for both requests and responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly MainViewModel _viewModel;
    private readonly Func<BrowserBridgeRequest, Task<BrowserBridgeResponse>> _pair;
    private readonly Func<VaultEntry, Task<bool>> _confirmReprompt;
    private readonly Action _bringToFront;
    private readonly Action _lockVault;
    /// <summary>
    /// ServeAsync passes every parsed request through this delegate, so the caller decides which
    /// thread runs HandleAsync and everything it touches on the view model.
    /// </summary>
    private readonly Func<Func<Task<BrowserBridgeResponse>>, Task<BrowserBridgeResponse>> _runOnUi;
    private readonly string _pipeName;
    /// <summary>
    /// SetPairedClients stores a new list on each call, so a request being checked keeps reading
    /// whichever list it started with.
    /// </summary>
    private IReadOnlyList<PairedBrowserClient> _pairedClients = [];
    /// <summary>
    /// Null until Start; Dispose cancels it, which ends ListenAsync at its next wait, and Dispose
    /// before Start does nothing.
    /// </summary>
    private CancellationTokenSource? _stop;

    public BrowserBridgeService(
        MainViewModel viewModel,
        Func<BrowserBridgeRequest, Task<BrowserBridgeResponse>> pair,
        Func<VaultEntry, Task<bool>> confirmReprompt,
        Action bringToFront,
        Action lockVault,
        Func<Func<Task<BrowserBridgeResponse>>, Task<BrowserBridgeResponse>> runOnUi,
        string pipeName = DefaultPipeName)
    {
        _viewModel = viewModel;
        _pair = pair;
        _confirmReprompt = confirmReprompt;
        _bringToFront = bringToFront;
        _lockVault = lockVault;
        _runOnUi = runOnUi;
        _pipeName = pipeName;
    }

    /// <summary>The clients whose session tokens are accepted, as the settings hold them now.</summary>
    public void SetPairedClients(IEnumerable<PairedBrowserClient> clients) => _pairedClients = clients.ToList();

    /// <summary>
    /// The listen loop runs on the thread pool, so Start returns at once.
    /// </summary>
    public void Start()
    {
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        _ = Task.Run(() => ListenAsync(token));
    }

    public void Dispose() => _stop?.Cancel();

    /// <summary>
    /// Each pass waits for one client on the current pipe instance, then hands that instance to
    /// ServeAsync without awaiting it, so several clients can be served at the same time.
    /// </summary>
    private async Task ListenAsync(CancellationToken token)
    {
        var pipe = CreatePipe();
        while (!token.IsCancellationRequested)
        {
            try
            {
                await pipe.WaitForConnectionAsync(token);
            }
            catch (OperationCanceledException)
            {
                // Only the instance still waiting is disposed here; instances already handed to
                // ServeAsync close themselves.
                await pipe.DisposeAsync();
                return;
            }

            // The next instance listens before this one is served and closed, so a client never finds none.
            var served = pipe;
            pipe = CreatePipe();
            _ = ServeAsync(served);
        }
    }

    /// <summary>
    /// MaxAllowedServerInstances lets the waiting instance and those being served exist together;
    /// CurrentUserOnly limits connections to processes of the same user.
    /// </summary>
    private NamedPipeServerStream CreatePipe() =>
        new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            // Both reader and writer leave the pipe open, so it is closed once, by the outer await
            // using.
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            // UTF8Encoding(false) writes no byte order mark, so the response line starts directly
            // with JSON; AutoFlush sends it as soon as WriteLineAsync completes.
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            BrowserBridgeResponse response;
            try
            {
                // A connection that closes without a line reads as null and becomes an empty
                // string, which Deserialize rejects with a JsonException, answered as malformed;
                // the literal line null instead gives a null request and the "Empty request."
                // failure.
                var request = JsonSerializer.Deserialize<BrowserBridgeRequest>(await reader.ReadLineAsync() ?? string.Empty, Json);
                response = request is null
                    ? Fail(string.Empty, BrowserBridgeErrors.InvalidRequest, "Empty request.")
                    : await _runOnUi(() => HandleAsync(request));
            }
            catch (JsonException)
            {
                // A request that failed to parse has no id, so these failures carry an empty
                // request id.
                response = Fail(string.Empty, BrowserBridgeErrors.InvalidRequest, "Malformed request.");
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown by a handler run through runOnUi,
                // becomes an InternalError carrying its message.
                response = Fail(string.Empty, BrowserBridgeErrors.InternalError, ex.Message);
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(response, Json));
            // The client closes first, once it has read the response.
            await reader.ReadLineAsync();
        }
    }

    /// <summary>
    /// Checks run in a fixed order: the open actions, then pairing, then locking, then the unlocked
    /// vault, then the entry actions.
    /// </summary>
    private async Task<BrowserBridgeResponse> HandleAsync(BrowserBridgeRequest request)
    {
        var id = request.RequestId;
        // Computed before the switch so the open actions also report whether the caller is paired.
        var paired = IsPaired(request);
        switch (request.Action)
        {
            case BrowserBridgeActions.Pair:
                // The window's callback builds the whole pairing response, request id included.
                return await _pair(request);
            case BrowserBridgeActions.GetStatus:
                return Ok(id, paired);
            case BrowserBridgeActions.LaunchApp:
            case BrowserBridgeActions.RequestUnlock:
                // Both actions only bring the window forward; neither unlocks anything itself.
                _bringToFront();
                return Ok(id, paired);
        }

        if (!paired)
        {
            return Fail(id, BrowserBridgeErrors.PairingRequired, "This browser client is not paired.");
        }

        // Locking needs pairing but not an unlocked vault, so it comes before the unlock check.
        if (request.Action == BrowserBridgeActions.LockVault)
        {
            _lockVault();
            return Ok(id, paired);
        }

        if (!_viewModel.IsUnlocked)
        {
            // unlockRequired tells the client the same request can succeed once the vault is
            // unlocked.
            return Fail(id, BrowserBridgeErrors.VaultLocked, "The vault is locked.", unlockRequired: true);
        }

        // One success response is filled in by the matching case; every failure path returns a new
        // response instead.
        var response = Ok(id, paired);
        switch (request.Action)
        {
            case BrowserBridgeActions.FindMatches:
                response.Matches = new BrowserUrlMatcherService().FindMatches(request.Url, null, _viewModel.GetAllEntries()).ToList();
                return response;
            case BrowserBridgeActions.GeneratePassword:
                // The length defaults to 20 when the request gives none, and the four flags are
                // always true, so the client can choose only the length.
                response.Password = _viewModel.GeneratePasswordForBrowser(request.Length ?? 20, true, true, true, true);
                return response;
            case BrowserBridgeActions.SaveOrUpdateEntry:
                // Missing text fields are sent as empty strings, and EntryId is passed through as
                // the request holds it.
                var saved = await _viewModel.SaveOrUpdateBrowserEntryAsync(request.EntryId, request.Title ?? string.Empty,
                    request.Url ?? string.Empty, request.Username ?? string.Empty, request.Password ?? string.Empty);
                if (!saved.Success)
                {
                    return Fail(id, BrowserBridgeErrors.InternalError, saved.Error ?? "The entry was not saved.");
                }

                response.EntryId = saved.EntryId;
                return response;
            case BrowserBridgeActions.GetCredentials:
            case BrowserBridgeActions.GetQrPayload:
                // Both actions share this lookup and the re-prompt check before either gives out
                // entry data.
                var entry = _viewModel.GetAllEntries().FirstOrDefault(e => e.Id == request.EntryId);
                if (entry is null)
                {
                    return Fail(id, BrowserBridgeErrors.EntryNotFound, "No such entry.");
                }

                // The re-prompt runs only for entries that ask for it, and before any secret or QR
                // image leaves the app.
                if (entry.RequireMasterPasswordReprompt && !await _confirmReprompt(entry))
                {
                    return Fail(id, BrowserBridgeErrors.RepromptCancelled, "The master password was not confirmed.");
                }

                response.EntryId = entry.Id;
                if (request.Action == BrowserBridgeActions.GetQrPayload)
                {
                    // A QR response carries the entry id and the image only, without the username
                    // or password.
                    response.QrPngBase64 = await _viewModel.GenerateEntryQrPngBase64Async(entry.Id);
                    return response;
                }

                response.Username = entry.Username;
                response.Password = entry.Password;
                // The TOTP code is null when TryGetTotpCode fails; its second out value is
                // discarded.
                response.TotpCode = _viewModel.TryGetTotpCode(entry, out var code, out _) ? code : null;
                return response;
            default:
                // An unknown action is reported only to a paired client while the vault is
                // unlocked; otherwise the earlier checks answer first.
                return Fail(id, BrowserBridgeErrors.InvalidRequest, $"Unknown action '{request.Action}'.");
        }
    }

    /// <summary>
    /// The client id and the token hash must both match the same paired client; the id is compared
    /// case-sensitively and the hex case-insensitively, since ToHexString writes upper case.
    /// </summary>
    private bool IsPaired(BrowserBridgeRequest request)
    {
        if (string.IsNullOrEmpty(request.ClientId) || string.IsNullOrEmpty(request.SessionToken))
        {
            return false;
        }

        // Only the hash is compared, so the paired list never holds the token itself.
        var tokenHash = HashToken(request.SessionToken);
        return _pairedClients.Any(client => string.Equals(client.ClientId, request.ClientId, StringComparison.Ordinal)
            && string.Equals(client.TokenHashHex, tokenHash, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The SHA-256 hex of a session token, the only form in which the settings keep it.</summary>
    public static string HashToken(string sessionToken) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sessionToken)));

    /// <summary>
    /// Every success reports browser integration as enabled, along with the current lock state and
    /// pairing.
    /// </summary>
    private BrowserBridgeResponse Ok(string requestId, bool paired) =>
        BrowserBridgeResponse.Success(requestId, browserIntegrationEnabled: true, _viewModel.IsUnlocked, paired);

    private static BrowserBridgeResponse Fail(string requestId, string code, string message, bool unlockRequired = false) =>
        BrowserBridgeResponse.Failure(requestId, code, message, unlockRequired);
}
