/*
 * Copies secrets to the Windows clipboard and clears them again: after a delay (30 seconds unless
 * the caller names another), on lock, or at once. A delayed or lock-time clear leaves the
 * clipboard alone when it no longer holds the secret copied last.
 */
using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;

namespace Talvino.App.Helpers;

public sealed class SecretClipboard
{
    private static readonly TimeSpan DefaultClearAfter = TimeSpan.FromSeconds(30);
    private string? _lastSecret;
    private DispatcherQueueTimer? _clearTimer;

    public void CopySecret(string value, DispatcherQueue dispatcherQueue, TimeSpan? clearAfter = null)
    {
        var package = new DataPackage();
        package.SetText(value);
        Clipboard.SetContent(package);
        _lastSecret = value;

        _clearTimer?.Stop();
        _clearTimer = dispatcherQueue.CreateTimer();
        _clearTimer.Interval = clearAfter ?? DefaultClearAfter;
        _clearTimer.IsRepeating = false;
        _clearTimer.Tick += async (_, _) => await ClearIfUnchangedAsync();
        _clearTimer.Start();
    }

    public async Task ClearIfUnchangedAsync()
    {
        _clearTimer?.Stop();
        if (_lastSecret is not null && await CopyHelper.GetClipboardTextAsync() == _lastSecret)
        {
            Clipboard.Clear();
        }

        _lastSecret = null;
    }

    public void ClearSecretNow()
    {
        _clearTimer?.Stop();
        if (_lastSecret is not null)
        {
            Clipboard.Clear();
            _lastSecret = null;
        }
    }
}
