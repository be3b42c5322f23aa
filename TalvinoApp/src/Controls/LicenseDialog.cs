/*
 * Builds and shows a modal licence activation dialog in code and returns the activated status, or
 * null if no activation succeeded. Licence text is typed or pasted, or loaded by a file picker
 * into the same text box. Pressing Activate passes that text to
 * FileLicenseService.TryActivateFromText. A failure cancels the close and shows the reason in an
 * error bar, so the user can try again. A success bar appears only when the passed status is
 * already licensed with an email.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvino.App.Services;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Talvino.App.Controls;

public static class LicenseDialog
{
    /// <summary>
    /// windowHandle is used only to give the file picker an owner window, while xamlRoot and
    /// dialogTheme place and style the dialog.
    /// </summary>
    public static async Task<LicenseStatus?> ShowAsync(
        FileLicenseService licenseService,
        LicenseStatus currentStatus,
        nint windowHandle,
        XamlRoot xamlRoot,
        ElementTheme dialogTheme)
    {
        ArgumentNullException.ThrowIfNull(licenseService);
        ArgumentNullException.ThrowIfNull(currentStatus);
        ArgumentNullException.ThrowIfNull(xamlRoot);

        var licenseTextBox = new TextBox
        {
            Header = Strings.Get("License_TextHeader"),
            PlaceholderText = "email: name@example.com\nsignature: ...",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas")
        };
        ScrollViewer.SetVerticalScrollBarVisibility(licenseTextBox, ScrollBarVisibility.Auto);

        // One bar serves both file-read and activation errors. It starts collapsed as well as
        // closed, so it takes no space until it is needed.
        var errorBar = new InfoBar
        {
            Severity = InfoBarSeverity.Error,
            IsOpen = false,
            IsClosable = false,
            Visibility = Visibility.Collapsed
        };

        var introText = new TextBlock
        {
            Text = Strings.Format("License_DialogIntroFormat", 10),
            TextWrapping = TextWrapping.Wrap
        };

        var panel = new StackPanel
        {
            Spacing = 12,
            MinWidth = 440
        };
        panel.Children.Add(introText);

        if (currentStatus.IsLicensed && !string.IsNullOrWhiteSpace(currentStatus.LicensedEmail))
        {
            panel.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Success,
                IsOpen = true,
                IsClosable = false,
                Message = Strings.Format("License_CurrentlyActiveFormat", currentStatus.LicensedEmail!)
            });
        }

        panel.Children.Add(licenseTextBox);

        var pickFileButton = new Button
        {
            Content = Strings.Get("License_PickFileButton"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        pickFileButton.Click += async (_, _) =>
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".lic");
            picker.FileTypeFilter.Add(".txt");
            // The "*" filter lets the user choose any file as well as .lic and .txt files.
            picker.FileTypeFilter.Add("*");
            InitializeWithWindow.Initialize(picker, windowHandle);

            var file = await picker.PickSingleFileAsync();
            // If the picker is cancelled, the text box and error bar are left unchanged.
            if (file is null)
            {
                return;
            }

            try
            {
                // A successful read replaces the whole text and clears any earlier error. A failed
                // read keeps the text and shows the exception message.
                licenseTextBox.Text = await File.ReadAllTextAsync(file.Path);
                errorBar.IsOpen = false;
                errorBar.Visibility = Visibility.Collapsed;
            }
            catch (Exception exception)
            {
                errorBar.Message = Strings.Format("Dialog_FileReadErrorMessage", exception.Message);
                errorBar.IsOpen = true;
                errorBar.Visibility = Visibility.Visible;
            }
        };
        panel.Children.Add(pickFileButton);

        panel.Children.Add(errorBar);

        // Only a successful Activate sets this, from inside the button handler, and it is returned
        // after the dialog closes.
        LicenseStatus? activatedStatus = null;

        var dialog = new ContentDialog
        {
            Title = Strings.Get("License_DialogTitle"),
            Content = panel,
            PrimaryButtonText = Strings.Get("License_ActivateButton"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = dialogTheme
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (licenseService.TryActivateFromText(
                    licenseTextBox.Text,
                    out var status,
                    out var error,
                    out var detail))
            {
                activatedStatus = status;
                return;
            }

            // Cancelling the click keeps the dialog open after a failed activation.
            args.Cancel = true;
            // A non-blank detail takes precedence and is shown as a save failure. Otherwise each
            // named error has its own message, and any other error value falls back to the
            // invalid-format text.
            errorBar.Message = !string.IsNullOrWhiteSpace(detail)
                ? Strings.Format("License_ErrorSaveFailedFormat", detail!)
                : error switch
                {
                    Talvino.Core.Services.LicenseValidationError.Empty => Strings.Get("License_ErrorEmpty"),
                    Talvino.Core.Services.LicenseValidationError.InvalidEmail => Strings.Get("License_ErrorInvalidEmail"),
                    Talvino.Core.Services.LicenseValidationError.InvalidSignature => Strings.Get("License_ErrorInvalidSignature"),
                    _ => Strings.Get("License_ErrorInvalidFormat")
                };
            errorBar.IsOpen = true;
            errorBar.Visibility = Visibility.Visible;
        };

        // Returns on any close. activatedStatus is still null unless Activate succeeded.
        await dialog.ShowAsync();
        return activatedStatus;
    }
}
