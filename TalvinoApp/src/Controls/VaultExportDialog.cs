/*
 * The dialogs of the export flow: the options asked before the file is picked, and the list of
 * entries that a QR PDF export had to leave out.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.App.Controls;

public sealed record VaultExportOptions(bool ExportAsQrPdf, string? Password, bool IncludeAccountDetails);

public static class VaultExportDialog
{
    /// <summary>
    /// Asks for the format and an optional export password; null when cancelled. A blank password
    /// gives null, which exports under the vault's own key.
    /// </summary>
    public static async Task<VaultExportOptions?> ShowOptionsAsync(ScopedVaultExport export, FrameworkElement themeSource, XamlRoot xamlRoot)
    {
        var formatBox = new RadioButtons { Header = Strings.Get("Export_FormatHeader") };
        formatBox.Items.Add(Strings.Get("FileType_EncryptedExport"));
        formatBox.Items.Add(Strings.Get("FileType_QrPdf"));
        // Index 0, the encrypted export, starts selected; only index 1 turns on QR PDF in the
        // returned options.
        formatBox.SelectedIndex = 0;
        var passwordBox = new PasswordBox { Header = Strings.Get("Export_PasswordHeader") };
        var detailsBox = new CheckBox { Content = Strings.Get("Export_IncludeAccountDetails"), IsChecked = true };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = Strings.Format("Export_EntryCountFormat", export.EntryCount), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(formatBox);
        panel.Children.Add(passwordBox);
        panel.Children.Add(detailsBox);

        // An All scope gets the plain title; any other scope names its ScopeTitle.
        var dialog = new ContentDialog
        {
            Title = export.Scope.Kind == VaultExportScopeKind.All
                ? Strings.Get("Export_DialogTitle")
                : Strings.Format("Export_ScopedDialogTitleFormat", export.ScopeTitle),
            Content = panel,
            PrimaryButtonText = Strings.Get("Common_Confirm"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = themeSource.ActualTheme
        };
        // Any result other than Primary, including Cancel and Escape, returns null, and no options
        // are built.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
        {
            return null;
        }

        // Only an empty password becomes null. A password of spaces is passed on as typed. An
        // unchecked or indeterminate details box gives false.
        return new VaultExportOptions(
            formatBox.SelectedIndex == 1,
            string.IsNullOrEmpty(passwordBox.Password) ? null : passwordBox.Password,
            detailsBox.IsChecked == true);
    }

    public static async Task ShowQrPdfSkippedEntriesAsync(int exportedCount, IReadOnlyList<string> skippedLabels, FrameworkElement themeSource, XamlRoot xamlRoot)
    {
        // The skipped labels are joined one per line into the message, and the ScrollViewer lets a
        // long list scroll inside the dialog.
        var dialog = new ContentDialog
        {
            Title = Strings.Get("Notify_ExportQrPdfTitle"),
            Content = new ScrollViewer
            {
                Content = new TextBlock
                {
                    Text = Strings.Format("Export_QrPdfSkippedFormat", exportedCount, string.Join(Environment.NewLine, skippedLabels)),
                    TextWrapping = TextWrapping.Wrap
                }
            },
            CloseButtonText = Strings.Get("Common_Ok"),
            XamlRoot = xamlRoot,
            RequestedTheme = themeSource.ActualTheme
        };
        // Awaited, so the caller resumes only once OK is pressed or the dialog is dismissed.
        await dialog.ShowAsync();
    }
}
