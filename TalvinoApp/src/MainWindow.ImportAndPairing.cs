/*
 * Handlers for the main window's dialog-driven flows: generating a password for the selected
 * entry, confirming a browser-extension pairing request, importing vault, CSV or QR files, and
 * opening the selected entry's site. The generate and pairing flows check and set the shared
 * _isDialogOpen flag, so a second confirmation dialog is refused rather than stacked over one
 * already showing. Vault imports run in stages: pick a file, load the envelope, decrypt it,
 * analyze it, ask for a conflict policy, then apply it through the view model. State lives in
 * ViewModel, _appSettings and _settingsService; this code only orchestrates dialogs around them.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvino.Core.Models;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns silently when nothing is selected or another dialog is already up, so repeated
    /// clicks cannot queue a second ContentDialog.
    /// </summary>
    private async void OnGeneratePasswordRequested(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedEntry is null || _isDialogOpen)
        {
            return;
        }

        // The flag is set before the first await and cleared in finally, so a throwing ShowAsync
        // cannot leave the window permanently blocked from opening dialogs.
        _isDialogOpen = true;
        try
        {
            // When the entry already has a password, Cancel becomes the default button, so
            // pressing Enter does not replace an existing password.
            var overwriteExisting = !string.IsNullOrEmpty(ViewModel.SelectedEntry.Password);
            var dialog = new ContentDialog
            {
                Title = global::Talvino.Core.Localization.Strings.Get("Dialog_GeneratePasswordTitle"),
                Content = new TextBlock
                {
                    Text = overwriteExisting
                        ? global::Talvino.Core.Localization.Strings.Get("Dialog_GeneratePasswordOverwrite")
                        : global::Talvino.Core.Localization.Strings.Get("Dialog_GeneratePasswordNew"),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = global::Talvino.Core.Localization.Strings.Get("Dialog_GenerateButton"),
                CloseButtonText = global::Talvino.Core.Localization.Strings.Get("Common_Cancel"),
                DefaultButton = overwriteExisting ? ContentDialogButton.Close : ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // The password box is re-synced only after the view model has replaced the
                // password, and only when the user chose Generate.
                ViewModel.GeneratePasswordForSelected();
                SyncEntryPasswordBox();
            }
        }
        finally
        {
            _isDialogOpen = false;
        }
    }

    private async Task<BrowserBridgeResponse> RespondToBrowserPairingRequestAsync(BrowserBridgeRequest request)
    {
        // A null id becomes empty and fails the length check; for example "  abc  " trims to 3
        // characters and is rejected, while lengths 4 through 128 pass.
        var clientId = request.ClientId?.Trim() ?? string.Empty;
        if (clientId.Length < 4 || clientId.Length > 128)
        {
            return BrowserBridgeResponse.Failure(request.RequestId, "invalid_request", "Invalid browser client identifier.", unlockRequired: true);
        }

        var clientName = string.IsNullOrWhiteSpace(request.ClientName)
            ? "Chrome / Edge Extension"
            : request.ClientName.Trim();
        // The window is restored before the busy check, so it comes forward even when the request
        // is then refused.
        RestoreFromTray();
        if (_isDialogOpen)
        {
            // A concurrent request is rejected immediately instead of waiting for the open dialog
            // to close.
            return BrowserBridgeResponse.Failure(request.RequestId, "pairing_rejected", "Another confirmation dialog is already open.", unlockRequired: true);
        }

        _isDialogOpen = true;
        bool accepted;
        try
        {
            var dialog = new ContentDialog
            {
                Title = global::Talvino.Core.Localization.Strings.Get("Browser_PairTitle"),
                Content = global::Talvino.Core.Localization.Strings.Format("Browser_PairMessageFormat", clientName, clientId),
                PrimaryButtonText = global::Talvino.Core.Localization.Strings.Get("Common_Confirm"),
                CloseButtonText = global::Talvino.Core.Localization.Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };
            // Only the Confirm button counts as acceptance; Cancel or dismissing the dialog yields
            // a non-Primary result and a rejection.
            accepted = await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally
        {
            _isDialogOpen = false;
        }

        if (!accepted)
        {
            return BrowserBridgeResponse.Failure(request.RequestId, "pairing_rejected", "Browser pairing request was rejected by the user.", unlockRequired: true);
        }

        // 32 random bytes encode to a 44-character Base64 token; only its SHA-256 hex is
        // persisted, and the raw token leaves this method only in the response.
        var sessionToken = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var tokenHash = ComputeSha256Hex(sessionToken);
        // Re-pairing the same client replaces its earlier record and token hash. The ordinal
        // comparison treats "Abc" and "abc" as different clients.
        _appSettings.PairedBrowserClients.RemoveAll(client => string.Equals(client.ClientId, clientId, StringComparison.Ordinal));
        _appSettings.PairedBrowserClients.Add(new PairedBrowserClient
        {
            ClientId = clientId,
            ClientName = clientName,
            TokenHashHex = tokenHash,
            PairedAt = DateTimeOffset.UtcNow,
            LastUsedAt = DateTimeOffset.UtcNow
        });
        // Settings are saved before registration is refreshed, so the refresh runs after the new
        // client has been persisted.
        _settingsService.Save(_appSettings);
        RefreshBrowserIntegrationRegistration();

        // Pairing does not require an unlocked vault; the response just reports the current lock
        // state.
        var response = BrowserBridgeResponse.Success(request.RequestId, browserIntegrationEnabled: true, unlocked: ViewModel.IsUnlocked, paired: true);
        response.SessionToken = sessionToken;
        return response;
    }

    private async void OnImportMenuClick(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsUnlocked)
        {
            return;
        }

        // Unsaved edits are resolved first, because applying an import changes the entry list.
        if (!await EnsureUnsavedChangesHandledAsync())
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        picker.FileTypeFilter.Add(".pzwx");
        picker.FileTypeFilter.Add(".pzw");
        picker.FileTypeFilter.Add(".pdf");
        picker.FileTypeFilter.Add(".csv");

        // Desktop WinUI 3 apps must associate a file picker with the window handle before showing
        // it.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        // Routing is by extension, case-insensitively: .pdf goes to QR import, .csv to CSV import,
        // and anything else, here .pzwx or .pzw, is treated as an encrypted vault envelope.
        if (file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            await ImportQrFromFileAsync(file);
            return;
        }

        if (file.FileType.Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            await ImportCsvFromFileAsync(file);
            return;
        }

        Core.Models.EncryptedVaultEnvelope envelope;
        try
        {
            envelope = await ViewModel.LoadImportEnvelopeAsync(file.Path);
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(global::Talvino.Core.Localization.Strings.Get("Dialog_FileReadErrorTitle"), global::Talvino.Core.Localization.Strings.Format("Dialog_FileReadErrorMessage", ex.Message));
            return;
        }

        // The currently active key is tried first; only if that fails is the user prompted, and a
        // null result from the prompt ends the import without changes.
        if (!ViewModel.TryDecryptImportWithActiveKey(envelope, out var incomingData) || incomingData is null)
        {
            incomingData = await PromptAndDecryptImportAsync(envelope);
            if (incomingData is null)
            {
                return;
            }
        }

        var analysis = ViewModel.AnalyzeImport(incomingData);
        // An import with zero entries stops here with an information dialog, before the conflict
        // prompt.
        if (analysis.TotalIncomingEntries == 0)
        {
            await ShowInfoDialogAsync(global::Talvino.Core.Localization.Strings.Get("Dialog_ImportTitle"), global::Talvino.Core.Localization.Strings.Get("Dialog_ImportNoEntries"));
            return;
        }

        // A null policy means the summary dialog was cancelled, so nothing is applied.
        var conflictPolicy = await PromptImportSummaryAsync(analysis);
        if (conflictPolicy is null)
        {
            return;
        }

        try
        {
            var applyResult = await ViewModel.ApplyImportAsync(analysis, conflictPolicy.Value);
            // List selection and pane visibility are refreshed before the outcome notification,
            // after the view model has changed the entries.
            SyncEntriesListSelection();
            UpdateRightPaneVisibility();
            NotifyImportOutcome(applyResult, "Notify_ImportSuccess", "Dialog_ImportTitle");
        }
        catch (Exception ex)
        {
            // This catch also covers the selection, pane and notification calls, so a failure in
            // any of them is shown with the save-failure message.
            await ShowInfoDialogAsync(global::Talvino.Core.Localization.Strings.Get("Dialog_ImportErrorTitle"), global::Talvino.Core.Localization.Strings.Format("Dialog_ImportSaveFailed", ex.Message));
        }
    }

    private async void OnImportQrMenuClick(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsUnlocked)
        {
            return;
        }

        if (!await EnsureUnsavedChangesHandledAsync())
        {
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
        };
        picker.FileTypeFilter.Add(".pdf");
        // This entry point also accepts image formats, then shares ImportQrFromFileAsync with the
        // PDF branch of the general import.
        picker.FileTypeFilter.Add(".png");
        picker.FileTypeFilter.Add(".jpg");
        picker.FileTypeFilter.Add(".jpeg");
        picker.FileTypeFilter.Add(".bmp");

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSingleFileAsync();
        if (file is null)
        {
            return;
        }

        await ImportQrFromFileAsync(file);
    }

    private async void OpenCurrentSiteInBrowser()
    {
        var normalizedUrl = ViewModel.SelectedEntry?.Url?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedUrl))
        {
            return;
        }

        if (!normalizedUrl.Contains("://", StringComparison.Ordinal))
        {
            normalizedUrl = $"https://{normalizedUrl}";
        }

        if (!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        await Windows.System.Launcher.LaunchUriAsync(uri);
    }
}
