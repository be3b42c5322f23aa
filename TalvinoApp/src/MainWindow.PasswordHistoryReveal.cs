/*
 * Shows or hides one old password in an entry's history when its button is clicked, asking for the
 * master password first only when showing a password on an entry that requires reprompt.
 */
using Talvino.Core.Models;
using Talvino.Core.Localization;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Talvino.App.Services;
using Talvino.App.ViewModels;
using Microsoft.UI;
using Windows.Graphics;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;

namespace Talvino.App
{
    public sealed partial class MainWindow : Window
    {
        private async void RevealHistoryEntry_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the row's view model; other senders do nothing.
            if (sender is Button button &&
                button.Tag is PasswordHistoryItemViewModel historyItem)
            {
                // Hiding never prompts, and a null selected entry compares false, so it skips the
                // prompt too.
                if (!historyItem.IsRevealed && ViewModel.SelectedEntry?.RequireMasterPasswordReprompt == true)
                {
                    var confirmed = await ConfirmMasterPasswordAsync(
                        Strings.Get("Dialog_MasterPasswordRequiredTitle"),
                        Strings.Format("Dialog_RepromptRevealPassword", ViewModel.SelectedEntry.Title));
                    if (!confirmed)
                    {
                        // Without confirmation the row stays hidden.
                        return;
                    }
                }

                // Flipping the flag lets one handler both show and hide.
                historyItem.IsRevealed = !historyItem.IsRevealed;
            }
        }
    }
}
