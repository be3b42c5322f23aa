/*
 * Runs the main window's dialogs for importing vault entries from QR codes, and handles the
 * custom-field and audit buttons of the entry editor. An import reads envelopes from an image, or
 * page by page from a rendered PDF, and decrypts each one with the active key or a prompted
 * password. It merges the results into one VaultData, then shows a preview and a summary before
 * ViewModel.ApplyImportAsync saves them. RunWithProgressDialogAsync wraps slow steps in a
 * cancellable dialog, and its cancellation surfaces as OperationCanceledException, which the
 * import treats as a quiet stop. The custom-field handlers find their CustomFieldItemViewModel
 * through each control's Tag, and share _syncingCustomFieldPassword so a value pushed into a
 * PasswordBox is not echoed back as a user edit.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Talvino.Core.Localization;
using Talvino.App.Helpers;
using Talvino.App.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Talvino.App
{
    public sealed partial class MainWindow : Window
    {
        #region QR Import

        /// <summary>
        /// Full QR import pipeline: read, decrypt, merge, preview, analyze, resolve conflicts,
        /// apply. Every cancel point (progress dialog, password prompt, preview, summary) returns
        /// without saving anything, so a partly merged vault is simply dropped.
        /// </summary>
        private async Task ImportQrFromFileAsync(StorageFile file)
        {
            IReadOnlyList<EncryptedVaultEnvelope> envelopes;

            try
            {
                // The extension check is case-insensitive, so ".PDF" also takes the page-rendering
                // path; every other extension is handed to the image decoder as raw file bytes.
                if (file.FileType.Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // PDF extraction is the slowest stage; show a cancellable progress dialog while it runs.
                    envelopes = await RunWithProgressDialogAsync(
                        Strings.Get("Progress_ImportPdfTitle"),
                        Strings.Get("Progress_OpeningPdf"),
                        (progress, cancelToken) => ExtractQrEnvelopesFromPdfAsync(file, progress, cancelToken));
                }
                else
                {
                    // Image decode runs on a background thread via ViewModel.DecodeQrEnvelopesFromImage.
                    var imageBytes = await File.ReadAllBytesAsync(file.Path);
                    // Decoding runs on the thread pool; any decoder exception is rethrown at this
                    // await and lands in the generic catch below.
                    envelopes = await Task.Run(() => ViewModel.DecodeQrEnvelopesFromImage(imageBytes));
                }
            }
            catch (OperationCanceledException)
            {
                // Raised when the user presses Cancel or closes the progress dialog; the user
                // asked for it, so no error dialog is shown.
                return;
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync(Strings.Get("Dialog_QrReadErrorTitle"), Strings.Format("Dialog_QrReadErrorMessage", ex.Message));
                return;
            }

            // An empty list can come from an image with no recognized codes or from a PDF with
            // zero pages.
            if (envelopes.Count == 0)
            {
                await ShowInfoDialogAsync(Strings.Get("Dialog_QrImportTitle"), Strings.Get("Dialog_QrImportNoCodesFound"));
                return;
            }
            // Accumulates groups and entries from every envelope so the preview and summary
            // dialogs see a single combined import.
            var combinedVault = new VaultData();
            // Becomes non-empty after the first successful password prompt; from then on the
            // remaining envelopes are handled in one background pass instead of one prompt at a
            // time.
            string? cachedPassword = null;
            // Envelopes that the background pass could open neither with the active key nor with
            // the cached password; each gets its own password prompt after the main loop.
            var remainingForPrompt = new List<EncryptedVaultEnvelope>();

            try
            {
                for (var i = 0; i < envelopes.Count; i++)
                {
                    var envelope = envelopes[i];

                    // The active key is tried first for every envelope; the password path is only
                    // entered when that attempt fails or yields no vault.
                    if (!ViewModel.TryDecryptImportWithActiveKey(envelope, out var plainVault) || plainVault == null)
                    {
                        if (string.IsNullOrEmpty(cachedPassword))
                        {
                            // The first failing envelope is decrypted by a prompt, and its
                            // password is kept if non-empty. Example: envelope 0 fails with the
                            // active key, the user enters a password, and envelope 0 merges below;
                            // the next failure at i = 2 then switches to the background branch.
                            var (sharedVault, password) = await PromptAndDecryptImportWithPasswordAsync(envelope);
                            if (sharedVault == null)
                            {
                                // Cancelling the prompt abandons the whole import, including
                                // envelopes already merged.
                                return;
                            }
                            plainVault = sharedVault;
                            if (!string.IsNullOrEmpty(password))
                            {
                                cachedPassword = password;
                            }
                        }
                        else
                        {
                            // Copied into a local so the background lambda captures a fixed start
                            // index, not the loop variable. Example with 5 envelopes and i = 2:
                            // the message shows 3 of 5, and the pass covers indices 2 to 4.
                            var startIndex = i;
                            var password = cachedPassword;
                            // Decrypt all remaining envelopes in the background to keep UI responsive.
                            var (sharedDecrypted, needPassword) = await RunWithProgressDialogAsync(
                                Strings.Get("Progress_DecryptingEntriesTitle"),
                                Strings.Format("Progress_DecryptingEntriesFormat", startIndex + 1, envelopes.Count),
                                (progress, cancelToken) => Task.Run(async () =>
                                {
                                    // Both lists are built off the UI thread and returned as a
                                    // tuple; merging into combinedVault happens back on the UI
                                    // thread after the dialog closes.
                                    var decrypted = new List<VaultData>();
                                    var failed = new List<EncryptedVaultEnvelope>();
                                    for (var j = startIndex; j < envelopes.Count; j++)
                                    {
                                        // Checked once per envelope, so a cancel takes effect
                                        // between decryptions, not in the middle of one.
                                        cancelToken.ThrowIfCancellationRequested();
                                        // Reports a percentage of all envelopes, not just the
                                        // remaining ones, so the bar starts part-way when
                                        // startIndex is above zero. Example with 4 envelopes and
                                        // startIndex 2: the reports are 75 and then 100. The empty
                                        // text keeps the initial status message, and Math.Max
                                        // guards against a zero count.
                                        progress?.Report(((j + 1) * 100 / Math.Max(envelopes.Count, 1), 100, ""));
                                        var env = envelopes[j];
                                        // The background pass tries the active key, then the
                                        // cached password; any envelope neither opens is queued
                                        // for a password prompt.
                                        if (ViewModel.TryDecryptImportWithActiveKey(env, out var vault) && vault != null)
                                            decrypted.Add(vault);
                                        else if (await ViewModel.TryDecryptImportWithPasswordAsync(env, password) is { } withPassword)
                                            decrypted.Add(withPassword);
                                        else
                                            failed.Add(env);
                                    }
                                    return (decrypted, failed);
                                }, cancelToken));
                            foreach (var vault in sharedDecrypted)
                                MergeVaultInto(combinedVault, vault);
                            remainingForPrompt.AddRange(needPassword);
                            // Leaves the for loop, because the background pass has already handled
                            // every envelope from startIndex to the end.
                            break;
                        }
                    }

                    // Reached for envelopes opened by the active key or by the first prompt; in
                    // the background branch plainVault is still null, and the loop has already
                    // ended through break.
                    if (plainVault != null)
                    {
                        MergeVaultInto(combinedVault, plainVault);
                    }
                }

                // Prompts run one after another, because only one ContentDialog can be open at a
                // time; cancelling any of them stops the import.
                foreach (var envelope in remainingForPrompt)
                {
                    var (sharedVault, _) = await PromptAndDecryptImportWithPasswordAsync(envelope);
                    if (sharedVault == null)
                    {
                        return;
                    }

                    MergeVaultInto(combinedVault, sharedVault);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Nothing to preview when every decrypted vault held no entries.
            if (combinedVault.Entries.Count == 0)
            {
                return;
            }

            // The preview is informational only; declining it ends the import before any analysis
            // or write.
            if (!await ShowQrEntriesPreviewDialogAsync(combinedVault.Entries))
            {
                return;
            }

            // Analyze before prompting so duplicates/conflicts surface in the summary dialog.
            var analysis = ViewModel.AnalyzeImport(combinedVault, false);
            // Null means the summary dialog was dismissed; otherwise it carries the user's choice
            // of Merge or DuplicateAsNew.
            var resolution = await PromptImportSummaryAsync(analysis);
            if (resolution == null)
            {
                return; // Cancelled
            }

            try
            {
                // Only this save is guarded here; a failure is reported with its message, and the
                // list and pane refresh calls are skipped.
                var applyResult = await ViewModel.ApplyImportAsync(analysis, resolution.Value);
                // Runs after the apply so the list selection and right pane match the vault once
                // the imported entries are in it.
                SyncEntriesListSelection();
                UpdateRightPaneVisibility();
                NotifyImportOutcome(applyResult, "Notify_QrImportSuccess", "Notify_QrImportTitle");
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync(Strings.Get("Dialog_QrImportErrorTitle"), Strings.Format("Dialog_ImportSaveFailed", ex.Message));
            }
        }

        /// <summary>
        /// Groups are deduplicated by Id, so the first group seen with a given Id wins and later
        /// ones are ignored. Entries are appended without any checks; duplicate detection is left
        /// to ViewModel.AnalyzeImport. The group check scans target.Groups for each source group.
        /// </summary>
        private static void MergeVaultInto(VaultData target, VaultData source)
        {
            foreach (var group in source.Groups)
            {
                if (target.Groups.All(existing => existing.Id != group.Id))
                {
                    target.Groups.Add(group);
                }
            }

            target.Entries.AddRange(source.Entries);
        }

        /// <summary>
        /// Shows a modal, cancellable progress dialog while <paramref name="work"/> runs with a progress reporter.
        /// Returns the background task's result.
        /// </summary>
        private async Task<T> RunWithProgressDialogAsync<T>(
            string title,
            string initialMessage,
            Func<IProgress<(int done, int total, string text)>, CancellationToken, Task<T>> work)
        {
            // The bar starts indeterminate and switches to determinate on the first report with a
            // positive total.
            var statusText = new TextBlock { Text = initialMessage, TextWrapping = TextWrapping.Wrap };
            var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, IsIndeterminate = true };
            var panel = new StackPanel { Spacing = 12, MinWidth = 340 };
            panel.Children.Add(statusText);
            panel.Children.Add(progressBar);

            // Disposed only after the finally block below has run, so the event handlers never
            // cancel a disposed source while the work is in flight.
            using var cts = new CancellationTokenSource();
            // Set in finally so that closing the dialog after the work ends does not cancel a
            // token nobody is watching anymore.
            var isCompleted = false;
            // Tracks whether the dialog has already closed (for example, through Cancel), so
            // finally does not call Hide on a closed dialog.
            var isDialogClosed = false;
            var dialog = new ContentDialog
            {
                Title = title,
                Content = panel,
                CloseButtonText = Strings.Get("Common_Cancel")
            };
            dialog.XamlRoot = RootGrid.XamlRoot;
            dialog.RequestedTheme = CurrentDialogTheme;
            // Cancel requests cancellation of the work; the work's OperationCanceledException then
            // propagates out of this method to the caller.
            dialog.CloseButtonClick += (ContentDialog _, ContentDialogButtonClickEventArgs _) =>
            {
                if (!isCompleted)
                {
                    cts.Cancel();
                }
            };
            // Also covers closes that are not the button, such as the Escape key.
            dialog.Closed += (ContentDialog _, ContentDialogClosedEventArgs _) =>
            {
                isDialogClosed = true;
                if (!isCompleted)
                {
                    cts.Cancel();
                }
            };

            // Progress<T> posts callbacks to the synchronization context captured here on the UI
            // thread, so it may touch the TextBlock and ProgressBar even when reports come from
            // background threads.
            var progress = new Progress<(int done, int total, string text)>(p =>
            {
                if (!string.IsNullOrEmpty(p.text))
                {
                    statusText.Text = p.text;
                }

                // A positive total rescales the bar to that total, with the value clamped into
                // range. Example: a report of (3, 10, text) sets Maximum to 10 and Value to 3. A
                // total of 0 or less puts it back into indeterminate mode.
                if (p.total > 0)
                {
                    progressBar.IsIndeterminate = false;
                    progressBar.Maximum = p.total;
                    progressBar.Value = Math.Clamp(p.done, 0, p.total);
                }
                else
                {
                    progressBar.IsIndeterminate = true;
                }
            });

            // Shown without awaiting, so the work can start right away; the dialog task is awaited
            // in finally.
            var dialogTask = dialog.ShowAsync().AsTask();
            try
            {
                // Any exception from the work, including cancellation, passes through after the
                // finally block has closed the dialog.
                return await work(progress, cts.Token);
            }
            finally
            {
                isCompleted = true;
                if (!isDialogClosed)
                {
                    dialog.Hide();
                }
                // Waits for the dialog to finish closing before returning, so the caller can open
                // its next ContentDialog without colliding with this one. Exceptions from the
                // close are ignored.
                try { await dialogTask; } catch { /* dialog already closing */ }
            }
        }

        /// <summary>
        /// Extracts every Talvino envelope from the PDF, processing pages one at a time and decoding each
        /// on a background thread so large PDFs don't blow up memory or stall the UI.
        /// </summary>
        private async Task<IReadOnlyList<EncryptedVaultEnvelope>> ExtractQrEnvelopesFromPdfAsync(
            StorageFile pdfFile,
            IProgress<(int done, int total, string text)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Fails fast if cancellation was requested before the PDF is even opened.
            cancellationToken.ThrowIfCancellationRequested();

            var pdfDocument = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(pdfFile).AsTask(cancellationToken);
            var envelopes = new List<EncryptedVaultEnvelope>();

            // Pages are loaded, rendered and decoded one at a time; each page's objects and
            // streams are disposed at the end of its iteration.
            for (uint pageIndex = 0; pageIndex < pdfDocument.PageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Reports a 1-based page number against the page count; for example, page index 0
                // of 12 reports (1, 12, …).
                progress?.Report(((int)pageIndex + 1, (int)pdfDocument.PageCount, Strings.Format("Progress_ScanningPdfPagesFormat", pageIndex + 1, pdfDocument.PageCount)));

                // The using declarations scope the page and render stream to this loop iteration,
                // so only one rendered page is held at a time.
                using var pdfPage = pdfDocument.GetPage(pageIndex);
                using var renderStream = new InMemoryRandomAccessStream();
                // The render width is four times the page width, clamped between 2000 and 4200
                // pixels. Examples: a 612-wide page renders at 2448, a 300-wide page is raised to
                // 2000, and a 1200-wide page is capped at 4200.
                var pdfPageRenderOptions = new Windows.Data.Pdf.PdfPageRenderOptions
                {
                    DestinationWidth = (uint)Math.Clamp(pdfPage.Size.Width * 4, 2000, 4200)
                };

                // Passing the token to AsTask lets a cancel abort an in-progress render, not just
                // skip the next page.
                await pdfPage.RenderToStreamAsync(renderStream, pdfPageRenderOptions).AsTask(cancellationToken);
                await renderStream.FlushAsync().AsTask(cancellationToken);

                // Decode the rendered page on a background thread so multi-page PDFs don't stall the UI.
                renderStream.Seek(0);
                // The rendered bytes are copied into a managed array so the decoder can run on the
                // thread pool, independent of the WinRT stream.
                byte[] pageBytes;
                using (var buffer = new MemoryStream())
                {
                    using var readStream = renderStream.AsStreamForRead();
                    await readStream.CopyToAsync(buffer, cancellationToken);
                    pageBytes = buffer.ToArray();
                }
                // The token only stops the task from starting if cancellation was already
                // requested; once decoding begins, it runs to completion.
                var decoded = await Task.Run(() => ViewModel.DecodeQrEnvelopesFromImage(pageBytes), cancellationToken);
                envelopes.AddRange(decoded);
            }

            return envelopes;
        }

        /// <summary>
        /// Read-only preview listing each combined entry; returns true only when the user picks the
        /// primary button, so Cancel or closing the dialog stops the import.
        /// </summary>
        private async Task<bool> ShowQrEntriesPreviewDialogAsync(IReadOnlyList<VaultEntry> entries)
        {
            var panel = new StackPanel
            {
                Spacing = 8,
                Padding = new Thickness(24, 0, 24, 0)
            };

            panel.Children.Add(new TextBlock
            {
                Text = Strings.Format("Dialog_QrPreviewIntro", entries.Count),
                TextWrapping = TextWrapping.Wrap
            });

            foreach (var entry in entries)
            {
                panel.Children.Add(new Border
                {
                    Background = (Brush)Application.Current.Resources["ControlFillColorSecondaryBrush"],
                    BorderBrush = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10),
                    Child = new StackPanel
                    {
                        Spacing = 4,
                        Children =
                    {
                        new TextBlock
                        {
                            // Blank or whitespace-only titles show a shared placeholder, and a
                            // blank user name shows as "-"; the Url is passed through as it is.
                            Text = string.IsNullOrWhiteSpace(entry.Title) ? Strings.Get("Common_UnnamedEntry") : entry.Title,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = Strings.Format("Dialog_EntryDetailFormat", string.IsNullOrWhiteSpace(entry.Username) ? "-" : entry.Username, entry.Url),
                            TextWrapping = TextWrapping.Wrap
                        }
                    }
                    }
                });
            }

            // The height is capped at 420 so long imports scroll, and horizontal scrolling is
            // disabled so the text blocks wrap instead of widening the dialog.
            var scrollViewer = new ScrollViewer
            {
                Content = panel,
                MaxHeight = 420,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var dialog = new ContentDialog
            {
                Title = Strings.Get("Dialog_QrPreviewTitle"),
                Content = scrollViewer,
                PrimaryButtonText = Strings.Get("Dialog_QrPreviewPrimary"),
                CloseButtonText = Strings.Get("Common_Cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }

        /// <summary>
        /// Replaces characters that are invalid in Windows file names with '-', falling back to the
        /// default entry file name when nothing usable remains.
        /// </summary>
        private static string SanitizeFileName(string rawName)
        {
            // Blank or whitespace-only input falls back to the default name; other input is
            // trimmed before the characters are replaced. Example: " a/b:c " becomes "a-b-c".
            var defaultName = Strings.Get("Export_DefaultEntryFileName");
            var fallback = string.IsNullOrWhiteSpace(rawName) ? defaultName : rawName.Trim();
            var invalidChars = Path.GetInvalidFileNameChars();
            var sanitized = new string(fallback
                .Select(c => invalidChars.Contains(c) ? '-' : c)
                .ToArray());

            return string.IsNullOrWhiteSpace(sanitized) ? defaultName : sanitized;
        }

        /// <summary>
        /// Convenience form for callers that do not need the password back.
        /// </summary>
        private async Task<VaultData?> PromptAndDecryptImportAsync(EncryptedVaultEnvelope envelope)
            => (await PromptAndDecryptImportWithPasswordAsync(envelope)).plain;

        /// <summary>
        /// Password dialog for a QR-shared envelope — prefilled with any remembered password, with Decrypt and Cancel buttons.
        /// </summary>
        private async Task<(VaultData? plain, string password)> PromptAndDecryptImportWithPasswordAsync(EncryptedVaultEnvelope envelope)
        {
            // No password is remembered between imports, so the box starts blank.
            string? rememberedPassword = null;
            var prefillPassword = rememberedPassword;
            // Loops until decryption succeeds or the user cancels. Each attempt builds a new
            // dialog prefilled with the remembered password, not with the password typed in the
            // failed attempt.
            while (true)
            {
                var passwordBox = new PasswordBox
                {
                    PlaceholderText = Strings.Get("Dialog_PasswordPrompt"),
                    Password = prefillPassword ?? string.Empty
                };

                var dialog = new ContentDialog
                {
                    Title = Strings.Get("Dialog_SharedDecryptTitle"),
                    Content = passwordBox,
                    PrimaryButtonText = Strings.Get("Dialog_SharedDecryptPrimary"),
                    CloseButtonText = Strings.Get("Common_Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootGrid.XamlRoot,
                    RequestedTheme = CurrentDialogTheme
                };

                var result = await dialog.ShowAsync();
                // Any result other than Primary (Cancel, Escape) ends the prompt with a null
                // vault, which callers treat as abandoning the import.
                if (result != ContentDialogResult.Primary)
                {
                    return (null, null);
                }

                var password = passwordBox.Password;
                try
                {
                    // Decryption failures throw; they are caught below and shown, and then the
                    // loop shows the prompt again.
                    var plain = await ViewModel.TryDecryptImportWithPasswordAsync(envelope, password)
                        ?? throw new InvalidOperationException(Strings.Get("Import_InvalidPasswordOrCorrupted"));
                    return (plain, password);
                }
                catch (Exception ex)
                {
                    // Shown only after the password dialog has closed, since two ContentDialogs
                    // cannot be open at once.
                    await ShowInfoDialogAsync(Strings.Get("Dialog_SharedDecryptTitle"), Strings.Format("Dialog_DecryptFailedFormat", ex.Message));
                }
            }
        }

        /// <summary>
        /// Import confirmation summary dialog. When a duplicate id or title is found,
        /// users choose merge, create a new entry, or cancel.
        /// </summary>
        private async Task<ImportConflictResolution?> PromptImportSummaryAsync(ImportAnalysis analysis)
        {
            // A conflict is either a duplicate entry id or a title clash; either one switches the
            // dialog to the three-button form.
            var hasConflict = analysis.DuplicateEntryCount > 0 || analysis.TitleConflictEntryCount > 0;

            var panel = new StackPanel { Spacing = 12, Padding = new Thickness(24, 0, 24, 0), Width = 380 };
            panel.Children.Add(new TextBlock
            {
                Text = Strings.Format("Dialog_ImportSummaryIntro", analysis.NewEntryCount, analysis.DuplicateEntryCount, analysis.TitleConflictEntryCount),
                TextWrapping = TextWrapping.Wrap
            });

            ContentDialog dialog;
            // With conflicts the user chooses Merge (primary) or Create New (secondary); without
            // them, a single Import button is offered.
            if (hasConflict)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = Strings.Get("Dialog_ImportSummaryQuestion"),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });

                dialog = new ContentDialog
                {
                    Title = Strings.Get("Dialog_ImportSummaryTitle"),
                    Content = panel,
                    PrimaryButtonText = Strings.Get("Dialog_ImportSummaryMerge"),
                    SecondaryButtonText = Strings.Get("Dialog_ImportSummaryCreateNew"),
                    CloseButtonText = Strings.Get("Common_Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootGrid.XamlRoot,
                    RequestedTheme = CurrentDialogTheme
                };
            }
            else
            {
                panel.Children.Add(new TextBlock
                {
                    Text = Strings.Get("Dialog_ImportSummaryQuestionNew"),
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                });

                dialog = new ContentDialog
                {
                    Title = Strings.Get("Dialog_ImportSummaryTitle"),
                    Content = panel,
                    PrimaryButtonText = Strings.Get("Dialog_ImportSummaryImport"),
                    CloseButtonText = Strings.Get("Common_Cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootGrid.XamlRoot,
                    RequestedTheme = CurrentDialogTheme
                };
            }

            var result = await dialog.ShowAsync();
            // Secondary only exists in the conflict dialog, so KeepBoth can only be returned
            // when a conflict was found; a close or Escape returns null.
            return result switch
            {
                ContentDialogResult.Primary => hasConflict ? ImportConflictResolution.KeepNewer : ImportConflictResolution.KeepNewer,
                ContentDialogResult.Secondary => ImportConflictResolution.KeepBoth,
                _ => null // Dismissed / Cancelled
            };
        }

        /// <summary>
        /// Awaited by callers so the next dialog opens only after this one has closed.
        /// </summary>
        private async Task ShowInfoDialogAsync(string title, string message)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = Strings.Get("Common_Ok"),
                XamlRoot = RootGrid.XamlRoot,
                RequestedTheme = CurrentDialogTheme
            };

            await dialog.ShowAsync();
        }

        #endregion

        private void AddCustomFieldButton_Click(object sender, RoutedEventArgs e)
        {
            // Adds a field with an empty name; no editor focus is set here.
            ViewModel.AddCustomField("", false);
        }

        private void EditCustomFieldNameButton_Click(object sender, RoutedEventArgs e)
        {
            // Each custom-field control carries its CustomFieldItemViewModel in Tag; a click from
            // any other sender is ignored.
            if (sender is not Button { Tag: CustomFieldItemViewModel item } button)
            {
                return;
            }

            // The pencil icon is hidden while the name is being edited.
            SetCustomFieldEditIconOpacity(button, 0);
            item.BeginNameEdit();

            // Finds the name TextBox among the button's siblings in the same StackPanel; if the
            // layout differs, the edit still begins without moving focus.
            if (button.Parent is StackPanel parentPanel &&
                parentPanel.Children.OfType<TextBox>().FirstOrDefault() is { } nameBox)
            {
                // Focus and selection are deferred to a later dispatcher pass so they apply after
                // the UI has processed the edit-state change from BeginNameEdit.
                DispatcherQueue.TryEnqueue(() =>
                {
                    nameBox.Focus(FocusState.Programmatic);
                    nameBox.SelectAll();
                });
            }
        }

        private void CustomFieldNameButton_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            SetCustomFieldEditIconOpacity(sender as Button, 1);
        }

        private void CustomFieldNameButton_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            SetCustomFieldEditIconOpacity(sender as Button, 0);
        }

        /// <summary>
        /// Works on the first FontIcon inside a button whose content is a StackPanel; a null button
        /// or any other content is silently ignored.
        /// </summary>
        private static void SetCustomFieldEditIconOpacity(Button? button, double opacity)
        {
            if (button?.Content is StackPanel contentPanel)
            {
                if (contentPanel.Children.OfType<FontIcon>().FirstOrDefault() is { } icon)
                {
                    icon.Opacity = opacity;
                }
            }
        }

        private void CustomFieldNameBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Covers a name box that loads while its item is already in name-edit mode; the focus
            // is deferred for the same reason as in EditCustomFieldNameButton_Click.
            if (sender is TextBox { Tag: CustomFieldItemViewModel item } nameBox && item.IsEditingName)
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    nameBox.Focus(FocusState.Programmatic);
                    nameBox.SelectAll();
                });
            }
        }

        /// <summary>
        /// Leaving the box commits the name, so clicking elsewhere acts like Enter.
        /// </summary>
        private void CustomFieldNameBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox { Tag: CustomFieldItemViewModel item })
            {
                item.CommitNameEdit();
            }
        }

        private void CustomFieldNameBox_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (sender is not TextBox { Tag: CustomFieldItemViewModel item } nameBox)
            {
                return;
            }

            // Handled is set so Enter and Escape do not route further to parent controls.
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                item.CommitNameEdit();

                // Focus only moves on if the commit ended editing. The value editor is looked up
                // as the Grid inside the first Border in the field's panel, and it is a
                // PasswordBox for hidden fields and a TextBox otherwise.
                if (!item.IsEditingName && nameBox.Parent is StackPanel fieldPanel &&
                    fieldPanel.Children.OfType<Border>().FirstOrDefault()?.Child is Grid row)
                {
                    UIElement? valueEditor = item.IsHidden
                        ? row.Children.OfType<PasswordBox>().FirstOrDefault()
                        : row.Children.OfType<TextBox>().FirstOrDefault();
                    valueEditor?.Focus(FocusState.Programmatic);
                }
            }
            else if (e.Key == VirtualKey.Escape)
            {
                e.Handled = true;
                item.CancelNameEdit();
            }
        }

        /// <summary>
        /// Loaded and DataContextChanged both resync, so a box shows its item's current value and
        /// reveal state when it first appears and when its bound item changes.
        /// </summary>
        private void CustomFieldPasswordBox_Loaded(object sender, RoutedEventArgs e)
        {
            SyncCustomFieldPasswordBox(sender as PasswordBox);
        }

        private void CustomFieldPasswordBox_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            SyncCustomFieldPasswordBox(sender as PasswordBox);
        }

        private void SyncCustomFieldPasswordBox(PasswordBox? passwordBox)
        {
            if (passwordBox?.Tag is not CustomFieldItemViewModel item)
            {
                return;
            }

            // Suppresses CustomFieldPasswordBox_PasswordChanged while this method writes the
            // Password, so syncing from the model is not treated as an edit and does not mark the
            // vault modified.
            _syncingCustomFieldPassword = true;
            try
            {
                // Assigning only when the text differs avoids rewriting an unchanged password; a
                // null Value is written as an empty string.
                if (!string.Equals(passwordBox.Password, item.Value, StringComparison.Ordinal))
                {
                    passwordBox.Password = item.Value ?? string.Empty;
                }

                passwordBox.PasswordRevealMode = item.IsRevealed
                    ? PasswordRevealMode.Visible
                    : PasswordRevealMode.Hidden;
            }
            finally
            {
                // Cleared in finally so an exception during the sync cannot leave later user edits
                // ignored.
                _syncingCustomFieldPassword = false;
            }
        }

        private void CustomFieldPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_syncingCustomFieldPassword)
            {
                return;
            }

            if (sender is PasswordBox passwordBox && passwordBox.Tag is CustomFieldItemViewModel item)
            {
                // Writes the user's text into the model and flags the vault as modified on every
                // change.
                item.Value = passwordBox.Password;
                ViewModel.NotifyVaultModified();
            }
        }

        private async void ToggleCustomFieldRevealButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { Tag: CustomFieldItemViewModel item })
            {
                return;
            }

            // A hidden field is always revealed, with its countdown reset; a visible field just
            // flips its reveal state.
            if (item.IsHidden)
            {
                item.IsRevealed = true;
                item.SecondsRemaining = CustomFieldItemViewModel.FieldRevealSeconds;
            }
            else
            {
                item.IsRevealed = !item.IsRevealed;
            }

            // The pattern binds the configured auto-clear seconds and continues only when they are
            // above zero. Example: with 30, the countdown shows 30, the value is copied, and after
            // 30 seconds the clipboard is cleared if it still holds exactly that value; then the
            // field is hidden again.
            if (item.IsRevealed && ResolveCustomFieldAutoClipboardClearSeconds() is var reveal and > 0)
            {
                item.SecondsRemaining = reveal;
                var copiedValue = item.Copy();
                await Task.Delay(TimeSpan.FromSeconds(reveal));
                // The ordinal comparison means a clipboard that was overwritten by anything else
                // in the meantime is left untouched.
                if (string.Equals(copiedValue, await CopyHelper.GetClipboardTextAsync(), StringComparison.Ordinal))
                {
                    await CopyHelper.SetClipboardTextAsync(string.Empty);
                }
                item.IsRevealed = false;
                item.SecondsRemaining = CustomFieldItemViewModel.FieldRevealSeconds;
            }
        }

        private async void ToggleCustomFieldHiddenButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: CustomFieldItemViewModel item })
            {
                // Making a field hidden leaves it revealed at first, then applies the same copy,
                // wait, clear and re-hide cycle as the reveal button when auto-clear is enabled.
                if (!item.IsHidden)
                {
                    item.IsHidden = true;
                    item.IsRevealed = true;
                    item.SecondsRemaining = CustomFieldItemViewModel.FieldRevealSeconds;

                    if (ResolveCustomFieldAutoClipboardClearSeconds() is var reveal and > 0)
                    {
                        item.SecondsRemaining = reveal;
                        var copiedValue = item.Copy();
                        await Task.Delay(TimeSpan.FromSeconds(reveal));

                        if (string.Equals(copiedValue, await CopyHelper.GetClipboardTextAsync(), StringComparison.Ordinal))
                        {
                            await CopyHelper.SetClipboardTextAsync(string.Empty);
                        }
                        item.IsRevealed = false;
                        item.SecondsRemaining = CustomFieldItemViewModel.FieldRevealSeconds;
                    }
                }
                else
                {
                    // Unhiding clears both flags, so a field shown as plain text never keeps the
                    // revealed state.
                    item.IsHidden = false;
                    item.IsRevealed = false;
                }
            }
        }

        private async void CopyCustomFieldButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: CustomFieldItemViewModel item })
            {
                // Copies the value right away; the clear below only runs when the configured
                // auto-clear seconds are positive.
                var copiedValue = item.Copy();

                if (ResolveCustomFieldAutoClipboardClearSeconds() is var clear and > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(clear));

                    // Clears the clipboard only if it still holds the copied value. Example: with
                    // a 20-second setting, text copied from elsewhere in that time is kept.
                    if (string.Equals(copiedValue, await CopyHelper.GetClipboardTextAsync(), StringComparison.Ordinal))
                    {
                        await CopyHelper.SetClipboardTextAsync(string.Empty);
                    }
                }
            }
        }

        private void RemoveCustomFieldButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button { Tag: CustomFieldItemViewModel item })
            {
                // Removal is delegated to the view model; no confirmation dialog is shown.
                ViewModel.RemoveCustomField(item);
            }
        }

        /// <summary>
        /// An open audit view is closed first. In multi-select mode the click then only leaves that
        /// mode; otherwise it opens the audit view through OpenAuditAsync.
        /// </summary>
        private async void AuditButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isAuditOpen)
            {
                CloseAudit();
            }

            if (ViewModel.MultiSelection.IsMultiSelectMode)
            {
                ViewModel.ExitMultiSelectMode();
            }
            else
            {
                await OpenAuditAsync();
            }
        }
    }
}
