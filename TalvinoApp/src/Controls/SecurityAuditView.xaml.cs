/*
 * Shows a password audit summary as a header line, a row of filter chips and one card per flagged
 * entry, all rebuilt from scratch by Render using the stored summary and the selected filter. The
 * host pushes data in through SetSummary and SetBreachCheckState and hears back through the
 * events, since the view runs no check itself. The _isCheckingBreaches flag, set only by
 * SetBreachCheckState, decides whether the online button asks to start or to cancel, so the host
 * must report both the start and the end of each check. Render reruns on each new summary, each
 * chip click and each theme change.
 */
using Talvino.Core.Models;
using System;
using System.Linq;
using Windows.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Talvino.App.Services;
using Talvino.Core.Localization;

namespace Talvino.App.Controls;

public sealed partial class SecurityAuditView : UserControl
{
    /// <summary>
    /// Null until the first SetSummary; while null, Render shows the no-data text and empties the
    /// chip and result panels.
    /// </summary>
    private PasswordAuditSummary? _summary;
    /// <summary>
    /// Compared ordinally with the chip keys; any value other than weak, reused, old or breached
    /// falls to the HasAnyIssue case, which is what "all" relies on. It is kept across SetSummary
    /// calls.
    /// </summary>
    private string _selectedFilter = "all";
    /// <summary>
    /// Mirrors the last isChecking passed to SetBreachCheckState and is read only by
    /// CheckBreachesButton_Click.
    /// </summary>
    private bool _isCheckingBreaches;

    public SecurityAuditView()
    {
        InitializeComponent();
        // Cards built in code get brushes assigned once rather than theme-bound, so a full rebuild
        // is what makes them follow a theme switch.
        ActualThemeChanged += (_, _) => Render();
    }

    /// <summary>用户点击了「关闭」按钮。</summary>
    public event EventHandler? CloseRequested;

    /// <summary>用户点击了「重新本地检查」按钮。</summary>
    public event EventHandler? RefreshLocalRequested;

    /// <summary>用户点击了「联网查询泄漏情况」按钮。</summary>
    public event EventHandler? CheckBreachesRequested;

    /// <summary>点了"取消查询"。</summary>
    public event EventHandler? CancelBreachesRequested;

    /// <summary>请求导航到对应条目。</summary>
    public event EventHandler<Guid>? NavigateToEntryRequested;

    /// <summary>
    /// Replaces the summary whole and redraws; the chosen filter survives, so a rerun keeps the
    /// user on the same category.
    /// </summary>
    public void SetSummary(PasswordAuditSummary summary)
    {
        _summary = summary;
        Render();
    }

    /// <summary>
    /// With isChecking and totalCount above zero the bar becomes determinate, e.g. checkedCount 30
    /// and totalCount 120 fill it a quarter and pass 30 and 120 to the progress text; totalCount 0
    /// means the total is not known yet, so the bar spins with the connecting text. Passing
    /// isChecking false hides the progress panel and restores the start caption.
    /// </summary>
    public void SetBreachCheckState(bool isChecking, int checkedCount = 0, int totalCount = 0, string? errorMessage = null)
    {
        _isCheckingBreaches = isChecking;
        RefreshLocalButton.IsEnabled = !isChecking;
        // 出错后不要把按钮锁死——按钮文案要能复位到可点状态。
        CheckBreachesButtonText.Text = Strings.Get(isChecking ? "Audit_CancelCheckButton" : "Audit_CheckOnlineButton");
        ProgressPanel.Visibility = isChecking ? Visibility.Visible : Visibility.Collapsed;
        if (isChecking)
        {
            // A progress update without an error clears a stale one, while an update that carries
            // an error reopens the bar just below.
            ErrorBar.IsOpen = false;
            if (totalCount > 0)
            {
                CheckProgressBar.IsIndeterminate = false;
                CheckProgressBar.Maximum = totalCount;
                CheckProgressBar.Value = checkedCount;
                ProgressText.Text = Strings.Format("Audit_CheckingPrefixesFormat", checkedCount, totalCount);
            }
            else
            {
                CheckProgressBar.IsIndeterminate = true;
                ProgressText.Text = Strings.Get("Audit_ConnectingHibp");
            }
        }
        // A null or empty message leaves the bar untouched, so ending a check with no message does
        // not hide an error shown earlier.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            ErrorBar.Message = errorMessage;
            ErrorBar.IsOpen = true;
        }
    }

    public void ClearError()
    {
        ErrorBar.IsOpen = false;
    }

    // ─── Render ────────────────────────────────────────────────

    private void Render()
    {
        if (_summary == null)
        {
            SummaryMetaText.Text = Strings.Get("Audit_NoData");
            FilterPanel.Children.Clear();
            ResultsPanel.Children.Clear();
            return;
        }

        var summary = _summary;

        // Times are shown as local clock time only, without a date.
        var localAt = summary.LocalAuditAt.ToLocalTime().ToString("HH:mm:ss");
        // If a check time exists but BreachedCount is null, the note reports 0 leaked.
        var breachNote = summary.BreachCheckAt != null
            ? Strings.Format("Audit_HibpCheckedFormat", summary.BreachCheckAt.Value.ToLocalTime().ToString("HH:mm:ss"), summary.BreachedCount ?? 0)
            : Strings.Get("Audit_HibpNotChecked");

        SummaryMetaText.Text = Strings.Format("Audit_SummaryMetaFormat", summary.EntriesWithPasswords, localAt, breachNote);

        // Filter chips（计数固定显示全部风险条目的数字，不随当前筛选变化）
        FilterPanel.Children.Clear();
        // Chip counts come from the summary totals, not from the filtered list, so they stay the
        // same whichever chip is active.
        AddFilterButton("all", Strings.Format("Audit_FilterAllFormat", summary.TotalIssueEntries));
        AddFilterButton("weak", Strings.Format("Audit_FilterWeakFormat", summary.WeakCount));
        AddFilterButton("reused", Strings.Format("Audit_FilterReusedFormat", summary.ReusedCount));
        AddFilterButton("old", Strings.Format("Audit_FilterOldFormat", summary.OldCount));
        var breachedText = summary.BreachedCount is int breachedCount
            ? Strings.Format("Audit_FilterBreachedCountFormat", breachedCount)
            : Strings.Get("Audit_FilterBreachedNone");
        AddFilterButton("breached", breachedText);

        // Filtered results
        var filtered = summary.Results.Where(r => _selectedFilter switch
        {
            "weak" => r.IsWeak,
            "reused" => r.IsReused,
            "old" => r.IsOld,
            "breached" => r.IsBreached,
            _ => r.HasAnyIssue,
        }).ToList();

        ResultsPanel.Children.Clear();

        // Looked up once per pass and shared by every card and the empty-state box.
        var cardBrush = ThemeResourceHelper.GetBrush(this, "PwCardBackground");
        var borderBrush = ThemeResourceHelper.GetBrush(this, "PwCardBorderBrush");
        var titleBrush = ThemeResourceHelper.GetBrush(this, "PwTextPrimaryBrush");
        var secondaryBrush = ThemeResourceHelper.GetBrush(this, "PwTextSecondaryBrush");

        if (filtered.Count == 0)
        {
            // Picks the empty message: no issue entries at all means everything passed; the
            // breached filter before any online check asks the user to run one; otherwise the
            // chosen category is just empty.
            var emptyText = summary.TotalIssueEntries == 0
                ? Strings.Get("Audit_AllPassedMessage")
                : _selectedFilter == "breached" && summary.BreachedCount is null
                    ? Strings.Get("Audit_ClickCheckOnlinePrompt")
                    : Strings.Get("Audit_NoEntriesInCategory");

            var emptyBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = cardBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 18, 16, 18),
                Child = new TextBlock
                {
                    Text = emptyText, TextWrapping = TextWrapping.Wrap,
                    Foreground = secondaryBrush,
                },
            };
            ResultsPanel.Children.Add(emptyBorder);
            return;
        }

        foreach (var r in filtered)
        {
            // The edit button's handler raises this id, so each card navigates to its own entry.
            var capturedId = r.EntryId;

            var card = new Border
            {
                Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(8),
                Background = cardBrush,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
            };

            var cardGrid = new Grid { ColumnSpacing = 12 };
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            cardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel { Spacing = 6 };
            // A blank or whitespace username leaves only the title on the line.
            var titleLine = string.IsNullOrWhiteSpace(r.Username)
                ? r.Title
                : r.Title + "  •  " + r.Username;
            infoPanel.Children.Add(new TextBlock
            {
                Text = titleLine,
                FontWeight = FontWeights.SemiBold,
                Foreground = titleBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            var tagsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // Tags appear in a fixed order of breached, weak, reused, old, and the first two share
            // the same colour.
            if (r.IsBreached) AddTag(tagsPanel, Strings.Format("Audit_TagBreachedFormat", r.BreachCount), Color.FromArgb(255, 196, 43, 28));
            if (r.IsWeak)     AddTag(tagsPanel, Strings.Format("Audit_TagWeakFormat", r.WeakReason), Color.FromArgb(255, 196, 43, 28));
            if (r.IsReused)   AddTag(tagsPanel, Strings.Format("Audit_TagReusedFormat", r.ReuseCount), Color.FromArgb(255, 202, 80, 16));
            if (r.IsOld)      AddTag(tagsPanel, Strings.Format("Audit_TagOldFormat", r.AgeDays), Color.FromArgb(255, 138, 109, 59));
            infoPanel.Children.Add(tagsPanel);

            // Shows at most four shared titles and counts the rest, e.g. six titles give the first
            // four followed by " (+2)".
            if (r.IsReused && r.ReusedWithTitles.Count > 0)
            {
                var withText = Strings.Format(
                    "Audit_SharedWithFormat",
                    string.Join(", ", r.ReusedWithTitles.Take(4))) + (r.ReusedWithTitles.Count > 4 ? $" (+{r.ReusedWithTitles.Count - 4})" : string.Empty);
                infoPanel.Children.Add(new TextBlock
                {
                    Text = withText,
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = secondaryBrush,
                });
            }

            Grid.SetColumn(infoPanel, 0);
            cardGrid.Children.Add(infoPanel);

            var editBtn = new Button
            {
                Content = Strings.Get("Entry_EditButton"),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(6),
            };
            // The view only raises the id; opening the entry is up to the host.
            editBtn.Click += (_, _) => NavigateToEntryRequested?.Invoke(this, capturedId);
            Grid.SetColumn(editBtn, 1);
            cardGrid.Children.Add(editBtn);

            card.Child = cardGrid;
            ResultsPanel.Children.Add(card);
        }
    }

    private void AddFilterButton(string key, string label)
    {
        // The checked state is set from the current filter on each rebuild; a click sets the
        // filter and rebuilds every chip, so the button's own toggle is replaced and clicking the
        // active chip leaves it checked.
        var active = string.Equals(_selectedFilter, key, StringComparison.Ordinal);
        var btn = new ToggleButton
        {
            Content = label,
            IsChecked = active,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 6, 12, 6),
            FontSize = 12.5,
        };
        btn.Click += (_, _) => { _selectedFilter = key; Render(); };
        FilterPanel.Children.Add(btn);
    }

    private static void AddTag(StackPanel parent, string text, Color backgroundColor)
    {
        // Text is always white on the given solid colour.
        var tag = new Border
        {
            Background = new SolidColorBrush(backgroundColor),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
        };
        tag.Child = new TextBlock
        {
            Text = text, FontSize = 11,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
        };
        parent.Children.Add(tag);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RefreshLocalButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes any open error before the host reruns the local check.
        ErrorBar.IsOpen = false;
        RefreshLocalRequested?.Invoke(this, EventArgs.Empty);
    }

    private void CheckBreachesButton_Click(object sender, RoutedEventArgs e)
    {
        // While a check runs the same button cancels; the flag is not changed here, so the button
        // stays in cancel mode until the host calls SetBreachCheckState with isChecking false.
        if (_isCheckingBreaches)
        {
            CancelBreachesRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        ErrorBar.IsOpen = false;
        CheckBreachesRequested?.Invoke(this, EventArgs.Empty);
    }
}
