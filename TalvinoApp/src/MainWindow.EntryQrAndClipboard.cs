/*
 * Handles main-window actions on entry data: copying a custom field, showing and exporting an
 * entry's QR code, pasting a password from the clipboard, and asking about unsaved changes. The
 * copy and QR actions call ConfirmMasterPasswordAsync first when the selected entry has
 * RequireMasterPasswordReprompt set, and stop if the user declines. The QR flow builds a payload
 * and a PNG through the view model and previews the PNG in a dialog. It then writes either that
 * PNG or a PDF built from the same payload to a file the user picks. The unsaved-changes prompt
 * sets the _isDialogOpen flag, so a second call while a prompt is open returns false instead of
 * opening another dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommunityToolkit.Mvvm.DependencyInjection;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI.Core;
using Windows.System.UserProfile;
using Talvino.Core.Models;
using Talvino.App.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Talvino.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Copies a custom field's value. The button's Tag must hold the field view model and its
    /// Content a FontIcon, otherwise the click is ignored.
    /// </summary>
    private async void OnCopyCustomFieldClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not CustomFieldItemViewModel field || button.Content is not FontIcon icon)
        {
            return;
        }

        // The reprompt applies only to hidden fields, so visible fields copy without confirmation
        // even on a reprompt-protected entry.
        if (field.IsHidden && ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
        {
            var confirmed = await ConfirmMasterPasswordAsync(
                Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                Strings.Format("Dialog_RepromptCopyPassword", ViewModel.SelectedEntry.Title));
            if (!confirmed)
            {
                return;
            }
        }

        // A blank or whitespace-only field name falls back to the default label. The chosen label
        // is passed to CopyFieldWithFeedback both on its own and inside the copy label format.
        var copyLabel = string.IsNullOrWhiteSpace(field.Name)
            ? Strings.Get("CustomField_DefaultLabel")
            : Strings.Format("CustomField_NamedLabelFormat", field.Name);
        CopyFieldWithFeedback(field.Value, copyLabel, button, icon, Strings.Format("CustomField_CopyLabelFormat", copyLabel));
    }

    /// <summary>
    /// Does nothing while the vault is locked or when no entry is selected.
    /// </summary>
    private async Task ShowSelectedEntryQrAsync()
    {
        if (!ViewModel.IsUnlocked || ViewModel.SelectedEntry is null)
        {
            return;
        }

        var entry = ViewModel.SelectedEntry;

        // Here any reprompt-protected entry asks for confirmation, not only hidden fields as in
        // the copy handler.
        if (entry.RequireMasterPasswordReprompt)
        {
            var confirmed = await ConfirmMasterPasswordAsync(
                Strings.Get("Dialog_ConfirmMasterPasswordTitle"),
                Strings.Get("Dialog_ConfirmMasterPasswordForQrExport"));

            if (!confirmed)
            {
                return;
            }
        }

        string payload;
        byte[] pngBytes;

        // A failure while building the payload or the PNG shows the exception message and ends the
        // flow before the QR dialog opens.
        try
        {
            payload = await ViewModel.BuildSelectedEntryQrPayloadAsync();
            pngBytes = ViewModel.GenerateQrPng(payload);
        }
        catch (Exception ex)
        {
            await ShowInfoDialogAsync(Strings.Get("Dialog_QrGenErrorTitle"), ex.Message);
            return;
        }

        var qrPreview = new BitmapImage();
        var stream = new InMemoryRandomAccessStream();

        try
        {
            // The PNG bytes are written into an in-memory stream. DetachStream keeps the writer's
            // disposal from closing that stream, and the stream is rewound to 0 before
            // SetSourceAsync reads it.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(pngBytes);
                await writer.StoreAsync();
                writer.DetachStream();
            }

            stream.Seek(0);
            await qrPreview.SetSourceAsync(stream);
        }
        finally
        {
            stream.Dispose();
        }

        var qrImage = new Image
        {
            Source = qrPreview,
            Width = 230,
            Height = 230,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
        };

        // The white border keeps the code on a light background whatever the dialog theme is.
        var imageHost = new Border
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.White),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = qrImage,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // The box starts checked and enabled only when the entry has a non-blank username. Its
        // state is read after the dialog closes to decide whether the username goes onto the PDF.
        var includeLoginOnPdf = new CheckBox
        {
            Content = Strings.Get("QrDialog_IncludeLoginOnPdf"),
            IsChecked = !string.IsNullOrWhiteSpace(entry.Username),
            IsEnabled = !string.IsNullOrWhiteSpace(entry.Username),
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Notes, password history, a group, auto-type or reprompt each select the notice with a
        // note. For example, an entry with no notes or history, no group, and auto-type and
        // reprompt off gets the plain notice.
        var hasAdditionalData = !string.IsNullOrWhiteSpace(entry.Notes)
            || entry.PasswordHistory.Count > 0
            || entry.GroupId.HasValue
            || entry.AutoTypeEnabled
            || entry.RequireMasterPasswordReprompt;
        var walletNoticeText = hasAdditionalData
            ? Strings.Get("QrDialog_WalletModeNoticeWithNote")
            : Strings.Get("QrDialog_WalletModeNotice");

        var walletModeNotice = new TextBlock
        {
            Text = walletNoticeText,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Opacity = 0.75,
            FontSize = 12
        };

        var content = new StackPanel
        {
            Spacing = 12,
            MinWidth = 320,
            Children =
            {
                imageHost,
                includeLoginOnPdf,
                walletModeNotice
            }
        };

        var titleText = string.IsNullOrWhiteSpace(entry.Title)
            ? Strings.Get("QrDialog_DefaultTitle")
            : Strings.Format("QrDialog_TitleFormat", entry.Title);

        var dialog = new ContentDialog
        {
            Title = titleText,
            Content = content,
            PrimaryButtonText = Strings.Get("QrDialog_SavePdf"),
            SecondaryButtonText = Strings.Get("QrDialog_SavePng"),
            CloseButtonText = Strings.Get("Common_Close"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = CurrentDialogTheme
        };

        // Primary saves a PDF, Secondary saves a PNG, and None (Close or dismiss) ends the flow.
        var result = await dialog.ShowAsync();

        if (result == ContentDialogResult.None)
        {
            return;
        }

        // The title goes through SanitizeFileName before it forms the suggested name
        // talvino-qr-<title>.
        var safeTitle = SanitizeFileName(entry.Title);
        var isPdf = result == ContentDialogResult.Primary;

        var picker = new FileSavePicker
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"talvino-qr-{safeTitle}"
        };

        // Only the file type that matches the button pressed is offered.
        if (isPdf)
        {
            picker.FileTypeChoices.Add(Strings.Get("FileType_Pdf"), new List<string> { ".pdf" });
        }
        else
        {
            picker.FileTypeChoices.Add(Strings.Get("FileType_Png"), new List<string> { ".png" });
        }

        // In a desktop WinUI 3 app the picker must be tied to the window handle before
        // PickSaveFileAsync is called.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));

        var file = await picker.PickSaveFileAsync();

        // A null file means the user cancelled the picker.
        if (file is null)
        {
            return;
        }

        try
        {
            // The PDF is generated only now, from the same payload as the preview, while the PNG
            // branch reuses the preview bytes. An unchecked box, which includes the disabled case,
            // passes null for the username.
            var outputBytes = isPdf
                ? ViewModel.GenerateEntryPdf(payload, entry.Title, includeLoginOnPdf.IsChecked == true ? entry.Username : null)
                : pngBytes;

            // File.WriteAllBytesAsync creates the file at the picked path or overwrites its
            // contents.
            await File.WriteAllBytesAsync(file.Path, outputBytes);
            ShowNotification(
                isPdf ? Strings.Get("Notify_QrPdfSaved") : Strings.Get("Notify_QrPngSaved"),
                InfoBarSeverity.Success,
                Strings.Get("Notify_QrExportTitle"),
                4);
        }
        catch (Exception ex)
        {
            // Failures while generating the PDF or writing the file are reported with the
            // exception message placed in a format string.
            await ShowInfoDialogAsync(
                Strings.Get("Dialog_QrSaveErrorTitle"),
                Strings.Format("Dialog_QrSaveErrorMessage", ex.Message));
        }
    }

    /// <summary>
    /// Puts clipboard text into the entry password box. A clipboard without text, or empty text,
    /// leaves the box unchanged. Any exception from clipboard access is caught and ignored, so the
    /// click then has no effect.
    /// </summary>
    private async void OnPasteEntryPasswordClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            var dataPackageView = Clipboard.GetContent();

            if (!dataPackageView.Contains(StandardDataFormats.Text))
            {
                return;
            }

            var clipboardText = await dataPackageView.GetTextAsync();

            if (!string.IsNullOrEmpty(clipboardText))
            {
                EntryPasswordBox.Password = clipboardText;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true when the caller may go on: there are no unsaved changes, a save cleared them,
    /// or the user discarded them. Returns false on Cancel, when changes remain after saving, or
    /// when a prompt is already open.
    /// </summary>
    private async Task<bool> ConfirmActionIfHasUnsavedChangesAsync()
    {
        if (!ViewModel.HasUnsavedChanges)
        {
            return true;
        }

        // A call made while a prompt is open answers false rather than stacking a second dialog.
        if (_isDialogOpen)
        {
            return false;
        }

        _isDialogOpen = true;

        try
        {
            var dialog = new ContentDialog
            {
                Title = Strings.Get("Dialog_UnsavedChangesTitle"),
                Content = new TextBlock
                {
                    Text = Strings.Get("Dialog_UnsavedChangesMessage"),
                    TextWrapping = TextWrapping.Wrap
                },
                PrimaryButtonText = Strings.Get("Common_Yes"),
                SecondaryButtonText = Strings.Get("Common_No"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            var result = await dialog.ShowAsync();

            if (result == ContentDialogResult.Primary)
            {
                // Yes saves whichever change is pending: an entry edit is committed, otherwise the
                // whole vault is saved.
                if (ViewModel.IsEditingEntry)
                {
                    await ViewModel.CommitEditEntryAsync();
                }
                else
                {
                    await ViewModel.SaveVaultAsync();
                }

                SyncEntriesListSelection();
                UpdateRightPaneVisibility();
                // HasUnsavedChanges is read again, so a save that did not clear it still blocks
                // the caller.
                return !ViewModel.HasUnsavedChanges;
            }

            if (result == ContentDialogResult.Secondary)
            {
                // No discards in the same split: an open edit is cancelled, otherwise the vault's
                // pending changes are dropped.
                if (ViewModel.IsEditingEntry)
                {
                    ViewModel.CancelEditEntry();
                }
                else
                {
                    ViewModel.DiscardUnsavedChanges();
                }

                SyncEntriesListSelection();
                // The password box is resynced only in this branch, so it shows the values left
                // after discarding.
                SyncEntryPasswordBox();
                UpdateRightPaneVisibility();
                return true;
            }

            // Cancel or dismissing the dialog keeps the changes and blocks the caller.
            return false;
        }
        finally
        {
            // Clearing the flag in finally means an exception while saving does not leave later
            // prompts refused.
            _isDialogOpen = false;
        }
    }
}
