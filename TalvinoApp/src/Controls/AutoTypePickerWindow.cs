/*
 * A small window built in code that asks which entry to type into the window an auto-type hotkey
 * was pressed in. It lists the matching entries, or every entry when none matched, filtered by a
 * search box; the last typed entry starts selected. PickEntryAsync gives the chosen entry, or null
 * when the window is cancelled or closed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using Talvino.Core.Services;
using Windows.System;

namespace Talvino.App.Controls;

public sealed class AutoTypePickerWindow : Window
{
    /// <summary>
    /// Completed at most once: Choose, CancelAndClose and the Closed handler all use TrySetResult,
    /// so the first call wins and the rest are ignored. After Choose sets an entry, Close raises
    /// Closed, whose null is then dropped.
    /// </summary>
    private readonly TaskCompletionSource<VaultEntry?> _result = new();
    private readonly IReadOnlyList<VaultEntry> _candidates;
    private readonly ListView _list = new() { SelectionMode = ListViewSelectionMode.Single, DisplayMemberPath = nameof(VaultEntry.Title), Height = 280 };

    public AutoTypePickerWindow(
        AutoTypeContext context,
        AutoTypeMode mode,
        IReadOnlyList<AutoTypeMatch> matches,
        IReadOnlyList<VaultEntry> entries,
        Guid? preferredEntryId,
        string themeMode)
    {
        // Fixed for the window's life. Every search filters this list, so with no matches the
        // search runs over all entries.
        _candidates = matches.Count > 0 ? matches.Select(m => m.Entry).ToList() : entries;
        Title = context.WindowTitle;

        var search = new TextBox { PlaceholderText = Strings.Get("Nav_SearchResults") };
        search.TextChanged += (_, _) => Fill(search.Text);
        _list.DoubleTapped += (_, _) => Choose();
        // Enter and Escape are handled only while the list has keyboard focus; the search box has
        // no key handling of its own.
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter) Choose();
            else if (e.Key == VirtualKey.Escape) CancelAndClose();
        };

        var typeButton = new Button { Content = Strings.Get("Common_Use") };
        typeButton.Click += (_, _) => Choose();
        var cancelButton = new Button { Content = Strings.Get("Common_Cancel") };
        cancelButton.Click += (_, _) => CancelAndClose();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(typeButton);
        buttons.Children.Add(cancelButton);
        var root = new StackPanel
        {
            Spacing = 8,
            Padding = new Thickness(12),
            RequestedTheme = themeMode switch { "Light" => ElementTheme.Light, "Dark" => ElementTheme.Dark, _ => ElementTheme.Default },
        };
        root.Children.Add(new TextBlock { Text = $"{context.WindowTitle} ({mode})", TextTrimming = TextTrimming.CharacterEllipsis });
        root.Children.Add(search);
        root.Children.Add(_list);
        root.Children.Add(buttons);
        Content = root;

        Fill(string.Empty);
        // Fill must run first so that Items holds every candidate. The preferred entry then
        // replaces the first item that Fill selected. A null id, or one not among the candidates,
        // leaves the first item selected, or nothing when the list is empty.
        _list.SelectedItem = _candidates.FirstOrDefault(e => e.Id == preferredEntryId) ?? _list.Items.FirstOrDefault();
        AppWindow.Resize(new Windows.Graphics.SizeInt32(420, 440));
        // Closing from the title bar completes the task with null.
        Closed += (_, _) => _result.TrySetResult(null);
    }

    public Task<VaultEntry?> PickEntryAsync() => _result.Task;

    public void CancelAndClose()
    {
        _result.TrySetResult(null);
        Close();
    }

    private void Fill(string query)
    {
        _list.ItemsSource = _candidates
            .Where(e => query.Length == 0 || e.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
                || e.Username.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Each new query resets the selection to the first hit, or to none (-1). For example, "ma"
        // keeps an entry titled "Mail" or one with username "max".
        _list.SelectedIndex = _list.Items.Count > 0 ? 0 : -1;
    }

    private void Choose()
    {
        // With nothing selected, the Use button, Enter and double-tap do nothing and the window
        // stays open.
        if (_list.SelectedItem is VaultEntry entry)
        {
            _result.TrySetResult(entry);
            Close();
        }
    }
}
