/*
 * Runs the export flow for one scope of the vault. It resolves the entries, checks that the scope
 * is not empty, confirms the master password, collects options, picks a save file, then writes an
 * encrypted file or a QR-code PDF. The view model holds vault state and does the resolving and
 * writing. The host supplies all of the UI: notifications, info dialogs, the password prompt, the
 * theme source, XamlRoot and the window handle. All four public entry points end in
 * ExportScopeAsync, which returns true only after a file is written and false on any cancel, guard
 * or error.
 */
using Microsoft.UI.Xaml.Controls;
using Talvino.App.Controls;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Talvino.App.Services;

public sealed class VaultExportCoordinator
{
    private readonly MainViewModel _viewModel;
    private readonly IVaultExportHost _host;

    /// <summary>
    /// Both dependencies are required, and a null for either one throws ArgumentNullException at
    /// construction rather than at the first export.
    /// </summary>
    public VaultExportCoordinator(MainViewModel viewModel, IVaultExportHost host)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public Task<bool> ExportAllAsync() =>
        ExportScopeAsync(VaultExportScope.All());

    public Task<bool> ExportFolderAsync(Guid groupId, string folderName) =>
        ExportScopeAsync(VaultExportScope.Folder(groupId, folderName));

    public Task<bool> ExportFavoritesAsync() =>
        ExportScopeAsync(VaultExportScope.Favorites());

    public Task<bool> ExportSelectedEntriesAsync()
    {
        var selectedIds = _viewModel.MultiSelection.GetSelectedIds();
        // An empty selection is reported as a notice and returns an already-completed false,
        // before any scope is resolved.
        if (selectedIds.Count == 0)
        {
            _host.ShowNotification(
                Strings.Get("MultiSelect_NoEntriesSelected"),
                InfoBarSeverity.Informational,
                Strings.Get("Export_DialogTitle"));
            return Task.FromResult(false);
        }

        return ExportScopeAsync(VaultExportScope.Entries(selectedIds, Strings.Get("Export_ScopeSelected")));
    }

    public async Task<bool> ExportScopeAsync(VaultExportScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);

        // A locked vault returns false with no message.
        if (!_viewModel.IsUnlocked)
            return false;

        ScopedVaultExport export;
        try
        {
            export = _viewModel.ResolveExportScope(scope);
        }
        catch (Exception ex)
        {
            // Errors from resolving the scope use the same error dialog as write failures and show
            // the exception message.
            await _host.ShowInfoDialogAsync(
                Strings.Get("Dialog_ExportErrorTitle"),
                Strings.Format("Dialog_ExportErrorMessage", ex.Message));
            return false;
        }

        // Only the whole-vault export may continue with zero entries. A folder with no entries
        // stops here with a notice titled by the scope.
        if (export.EntryCount == 0 && scope.Kind != VaultExportScopeKind.All)
        {
            _host.ShowNotification(
                Strings.Get("Export_ScopeEmptyNotice"),
                InfoBarSeverity.Informational,
                export.ScopeTitle);
            return false;
        }

        var dialogTitle = scope.Kind == VaultExportScopeKind.All
            ? Strings.Get("Export_DialogTitle")
            : Strings.Format("Export_ScopedDialogTitleFormat", export.ScopeTitle);

        // A cancelled or failed password check ends the flow before any options are shown.
        var unlocked = await _host.ConfirmMasterPasswordAsync(
            Strings.Get("Dialog_MasterPasswordRequiredTitle"),
            dialogTitle);
        if (!unlocked)
            return false;

        var options = await VaultExportDialog.ShowOptionsAsync(
            export,
            _host.DialogThemeSource,
            _host.XamlRoot);
        if (options is null)
            return false;

        // The local date is appended to the base name: a base of Work gives Work-yyyy-MM-dd for an
        // encrypted export or Work-qr-yyyy-MM-dd for a PDF.
        var dateStr = DateTime.Now.ToString("yyyy-MM-dd");
        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = options.ExportAsQrPdf
                ? $"{export.SuggestedFileBaseName}-qr-{dateStr}"
                : $"{export.SuggestedFileBaseName}-{dateStr}",
        };
        if (options.ExportAsQrPdf)
            picker.FileTypeChoices.Add(
                Strings.Get("FileType_QrPdf"),
                new List<string> { ".pdf" });
        else
            picker.FileTypeChoices.Add(
                Strings.Get("FileType_EncryptedExport"),
                new List<string> { ".pzwx" });
        // Desktop WinUI 3 pickers need an owner window handle before they are shown.
        InitializeWithWindow.Initialize(picker, _host.WindowHandle);

        var file = await picker.PickSaveFileAsync();
        if (file is null)
            return false;

        try
        {
            if (options.ExportAsQrPdf)
            {
                var (exportedCount, skippedLabels) = await _viewModel.ExportVaultQrPdfAsync(
                    scope,
                    file.Path,
                    options.Password,
                    options.IncludeAccountDetails);

                // When any entry is skipped, a dialog lists the skipped labels in place of the
                // success notice.
                if (skippedLabels.Count == 0)
                {
                    _host.ShowNotification(
                        Strings.Format("Notify_ExportedQrPdfCount", exportedCount),
                        InfoBarSeverity.Success,
                        Strings.Get("Notify_ExportQrPdfTitle"));
                }
                else
                {
                    await VaultExportDialog.ShowQrPdfSkippedEntriesAsync(
                        exportedCount,
                        skippedLabels,
                        _host.DialogThemeSource,
                        _host.XamlRoot);
                }
            }
            else
            {
                var exportedCount = await _viewModel.ExportVaultAsync(
                    scope,
                    file.Path,
                    options.Password);
                // The encrypted export reuses the scoped dialog title for its success notice.
                _host.ShowNotification(
                    Strings.Format("Vm_ExportedEntriesFormat", exportedCount),
                    InfoBarSeverity.Success,
                    dialogTitle);
            }

            return true;
        }
        catch (Exception ex)
        {
            await _host.ShowInfoDialogAsync(
                Strings.Get("Dialog_ExportErrorTitle"),
                Strings.Format("Dialog_ExportErrorMessage", ex.Message));
            return false;
        }
    }
}
