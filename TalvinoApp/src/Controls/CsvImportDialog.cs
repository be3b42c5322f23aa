/*
 * Shows a modal WinUI dialog that lets the user review and edit how the columns of an already
 * inspected CSV map onto vault entry fields, and returns the edited mapping. The dialog works on a
 * private copy of the suggested mapping. Each combo box reads and writes one mapping property
 * through a pair of delegates. Every combo change or header toggle updates that copy and then
 * rebuilds the summary and preview. The primary button checks the copy before the dialog may
 * close; the copy is returned on accept and null on cancel.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Talvino.App.ViewModels;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace Talvino.App.Controls;

/// <summary>
/// The constructor is private, so instances come only from ShowAsync, and each dialog gets its own
/// mapping copy and controls.
/// </summary>
public sealed class CsvImportDialog
{
    private readonly CsvInspectionResult _inspection;
    private readonly MainViewModel _viewModel;
    private readonly CsvColumnMapping _mapping;
    /// <summary>
    /// Pairs each combo with its field descriptor, so PopulateComboBoxes can refill every combo and
    /// reselect the column that the mapping currently holds.
    /// </summary>
    private readonly List<(ComboBox combo, FieldMappingDescriptor field)> _combos = new();
    private readonly TextBlock _infoText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly CheckBox _hasHeaderCheck;
    private readonly TextBlock _previewBody = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.85 };
    private readonly TextBlock _errorText = new()
    {
        Foreground = new SolidColorBrush(Colors.IndianRed),
        TextWrapping = TextWrapping.Wrap,
        Visibility = Visibility.Collapsed,
    };

    /// <summary>
    /// Clearing Items or setting SelectedIndex in code raises SelectionChanged. Without this flag,
    /// the handler would treat the cleared index of -1 as a choice of "none" and wipe the mapping
    /// while the combos are being refilled.
    /// </summary>
    private bool _suppressSelection;

    private CsvImportDialog(CsvInspectionResult inspection, MainViewModel viewModel)
    {
        _inspection = inspection;
        _viewModel = viewModel;
        // Edits go to a copy, so cancelling leaves inspection.SuggestedMapping as it was.
        _mapping = CloneMapping(inspection.SuggestedMapping);
        // The Checked/Unchecked handlers are attached later in BuildContent, so this initial
        // IsChecked value does not fire OnHeaderToggleChanged.
        _hasHeaderCheck = new CheckBox
        {
            Content = Strings.Get("Csv_HasHeaderRow"),
            IsChecked = _mapping.HasHeaderRow,
        };
    }

    /// <summary>
    /// Resolves to the edited mapping when the user accepts with the primary button, and to null
    /// otherwise. The theme is an enum, so only the three reference arguments are null-checked.
    /// </summary>
    public static Task<CsvColumnMapping?> ShowAsync(
        CsvInspectionResult inspection,
        MainViewModel viewModel,
        XamlRoot xamlRoot,
        ElementTheme requestedTheme)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(xamlRoot);

        var dialog = new CsvImportDialog(inspection, viewModel);
        return dialog.ShowInternalAsync(xamlRoot, requestedTheme);
    }

    private async Task<CsvColumnMapping?> ShowInternalAsync(XamlRoot xamlRoot, ElementTheme requestedTheme)
    {
        var host = new ScrollViewer
        {
            Content = BuildContent(),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 520,
        };

        var dialog = new ContentDialog
        {
            Title = Strings.Get("Csv_DialogTitle"),
            Content = host,
            PrimaryButtonText = Strings.Get("Csv_NextButton"),
            CloseButtonText = Strings.Get("Common_Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
            RequestedTheme = requestedTheme,
        };

        // Setting args.Cancel keeps the dialog open and shows the error instead of closing. The
        // row check runs first, so its message wins when both checks fail. The row count depends
        // on the header flag: a file with only one row gives zero data rows once the header box is
        // checked.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (_inspection.GetDataRowCount(_mapping.HasHeaderRow) == 0)
            {
                _errorText.Text = Strings.Get("Csv_NoDataRowsError");
                _errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            else if (!_mapping.HasAnyPrimaryMapping)
            {
                _errorText.Text = Strings.Get("Csv_MappingRequiredError");
                _errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        var result = await dialog.ShowAsync();
        // Any other result, such as the Close button or Escape, yields null. On accept the same
        // instance that the combos have been editing is returned.
        return result == ContentDialogResult.Primary ? _mapping : null;
    }

    private StackPanel BuildContent()
    {
        // BuildMappingGrid must run before PopulateComboBoxes because it fills _combos. The
        // preview refresh comes last so it reads the mapping after the combos have been populated.
        _hasHeaderCheck.Checked += OnHeaderToggleChanged;
        _hasHeaderCheck.Unchecked += OnHeaderToggleChanged;

        var mappingGrid = BuildMappingGrid();
        PopulateComboBoxes();
        RefreshPreviewAndSummary();

        return new StackPanel
        {
            Spacing = 12,
            MinWidth = 420,
            Children =
            {
                _infoText,
                _hasHeaderCheck,
                mappingGrid,
                BuildPreviewCard(),
                new TextBlock
                {
                    Text = Strings.Get("Csv_SecurityNotice"),
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Opacity = 0.8,
                },
                _errorText,
            },
        };
    }

    private Grid BuildMappingGrid()
    {
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Only these seven mapping properties get a combo. Every other property copied by
        // CloneMapping passes through unchanged. The lambdas write straight into _mapping.
        var fields = new[]
        {
            new FieldMappingDescriptor(Strings.Get("Csv_ColTitle"), () => _mapping.TitleColumn, v => _mapping.TitleColumn = v),
            new FieldMappingDescriptor(Strings.Get("Csv_ColUsername"), () => _mapping.UsernameColumn, v => _mapping.UsernameColumn = v),
            new FieldMappingDescriptor(Strings.Get("Csv_ColPassword"), () => _mapping.PasswordColumn, v => _mapping.PasswordColumn = v),
            new FieldMappingDescriptor(Strings.Get("Csv_ColUrl"), () => _mapping.UrlColumn, v => _mapping.UrlColumn = v),
            new FieldMappingDescriptor(Strings.Get("Csv_ColNotes"), () => _mapping.NotesColumn, v => _mapping.NotesColumn = v),
            new FieldMappingDescriptor(Strings.Get("Csv_ColGroup"), () => _mapping.GroupColumn, v => _mapping.GroupColumn = v),
            new FieldMappingDescriptor(Strings.Get("Csv_ColTotp"), () => _mapping.TotpColumn, v => _mapping.TotpColumn = v),
        };

        for (var row = 0; row < fields.Length; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var field = fields[row];

            var label = new TextBlock { Text = field.Label, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var combo = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            // Item 0 is the "none" entry, so item n stands for column n-1. For example, picking
            // item 3 stores column 2, while item 0 or a cleared index of -1 stores null. Two
            // fields may point at the same column; nothing here rejects that.
            combo.SelectionChanged += (_, _) =>
            {
                if (_suppressSelection)
                {
                    return;
                }

                field.Setter(combo.SelectedIndex <= 0 ? null : combo.SelectedIndex - 1);
                _errorText.Visibility = Visibility.Collapsed;
                RefreshPreviewAndSummary();
            };
            Grid.SetRow(combo, row);
            Grid.SetColumn(combo, 1);
            grid.Children.Add(combo);

            _combos.Add((combo, field));
        }

        return grid;
    }

    private Border BuildPreviewCard()
    {
        var header = new TextBlock
        {
            Text = Strings.Get("Csv_PreviewHeader"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 12,
        };

        return new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)),
            Child = new StackPanel
            {
                Spacing = 4,
                Children = { header, _previewBody },
            },
        };
    }

    /// <summary>
    /// Toggling the header changes both the column labels (header names versus sample values) and
    /// the data-row count. For that reason every combo is rebuilt, and the earlier selections are
    /// restored from the mapping.
    /// </summary>
    private void OnHeaderToggleChanged(object sender, RoutedEventArgs e)
    {
        _mapping.HasHeaderRow = _hasHeaderCheck.IsChecked == true;
        _errorText.Visibility = Visibility.Collapsed;
        PopulateComboBoxes();
        RefreshPreviewAndSummary();
    }

    private void PopulateComboBoxes()
    {
        _suppressSelection = true;
        try
        {
            var columnCount = _inspection.ColumnCount;
            var firstRow = _inspection.AllRows.Count > 0 ? _inspection.AllRows[0] : Array.Empty<string>();
            foreach (var (combo, field) in _combos)
            {
                combo.Items.Clear();
                combo.Items.Add(Strings.Get("Csv_MappingNone"));
                for (var i = 0; i < columnCount; i++)
                {
                    combo.Items.Add(FormatColumnOption(i, firstRow));
                }

                var current = field.Getter();
                // A column inside 0..columnCount-1 selects item column+1. A null, negative or
                // too-large column selects "none", but the mapping itself keeps that value,
                // because the selection handler is suppressed here.
                combo.SelectedIndex = current is >= 0 && current < columnCount ? current.Value + 1 : 0;
            }
        }
        finally
        {
            _suppressSelection = false;
        }
    }

    /// <summary>
    /// Uses the header name when the header row is on and that name is not blank. Otherwise it
    /// builds a 1-based number label with a trimmed sample from the first row. For example, index 2
    /// with a 30-character sample gives column 3 with the first 24 characters plus "...". An empty
    /// sample leaves just the number label.
    /// </summary>
    private string FormatColumnOption(int columnIndex, IReadOnlyList<string> sampleRow)
    {
        if (_mapping.HasHeaderRow && columnIndex < _inspection.HeaderColumns.Count && !string.IsNullOrWhiteSpace(_inspection.HeaderColumns[columnIndex]))
        {
            return _inspection.HeaderColumns[columnIndex];
        }

        var numberLabel = Strings.Format("Csv_ColumnNumberFormat", columnIndex + 1);
        var sample = columnIndex < sampleRow.Count ? sampleRow[columnIndex].Trim() : string.Empty;
        if (sample.Length > 24)
        {
            sample = sample[..24] + "...";
        }

        return string.IsNullOrEmpty(sample) ? numberLabel : $"{numberLabel} ({sample})";
    }

    /// <summary>
    /// Builds a full preview vault from the CSV on every change, but shows only the first entry.
    /// The password is replaced by a fixed run of bullets whatever its length. The TOTP secret
    /// appears only as a check mark, and notes and group are not shown. If the current mapping
    /// produces no entries, a placeholder text is shown instead.
    /// </summary>
    private void RefreshPreviewAndSummary()
    {
        var formatLabel = _viewModel.GetCsvFormatDisplayName(_inspection.DetectedFormat);
        _infoText.Text = Strings.Format(
            "Csv_DetectedInfoFormat",
            formatLabel,
            _inspection.GetDataRowCount(_mapping.HasHeaderRow));

        var previewVault = _viewModel.BuildVaultFromCsv(_inspection, _mapping);
        var firstEntry = previewVault.Entries.FirstOrDefault();
        if (firstEntry is null)
        {
            _previewBody.Text = Strings.Get("Csv_PreviewEmpty");
            return;
        }

        var lines = new List<string> { firstEntry.Title };
        if (!string.IsNullOrEmpty(firstEntry.Username))
        {
            lines.Add(Strings.Get("Csv_ColUsername") + ": " + firstEntry.Username);
        }
        if (!string.IsNullOrEmpty(firstEntry.Password))
        {
            lines.Add(Strings.Get("Csv_ColPassword") + ": ••••••••");
        }
        if (!string.IsNullOrEmpty(firstEntry.Url))
        {
            lines.Add(Strings.Get("Csv_ColUrl") + ": " + firstEntry.Url);
        }
        if (!string.IsNullOrEmpty(firstEntry.TotpSecret))
        {
            lines.Add(Strings.Get("Csv_ColTotp") + ": ✓");
        }

        _previewBody.Text = string.Join("  |  ", lines);
    }

    /// <summary>
    /// Copies every mapping property, including those without a combo. ExtraCustomFieldColumns is
    /// copied into a new list through ToList, so edits to the copy's list do not reach the source
    /// list.
    /// </summary>
    private static CsvColumnMapping CloneMapping(CsvColumnMapping source) => new()
    {
        HasHeaderRow = source.HasHeaderRow,
        TitleColumn = source.TitleColumn,
        UsernameColumn = source.UsernameColumn,
        EmailColumn = source.EmailColumn,
        PasswordColumn = source.PasswordColumn,
        UrlColumn = source.UrlColumn,
        NotesColumn = source.NotesColumn,
        GroupColumn = source.GroupColumn,
        TotpColumn = source.TotpColumn,
        FavoriteColumn = source.FavoriteColumn,
        RepromptColumn = source.RepromptColumn,
        EntryTypeColumn = source.EntryTypeColumn,
        CustomFieldsColumn = source.CustomFieldsColumn,
        CreatedAtColumn = source.CreatedAtColumn,
        UpdatedAtColumn = source.UpdatedAtColumn,
        ExtraCustomFieldColumns = source.ExtraCustomFieldColumns.ToList(),
    };

    /// <summary>
    /// A label plus closures over _mapping, letting the generic combo code read and set one
    /// specific mapping property.
    /// </summary>
    private sealed record FieldMappingDescriptor(
        string Label,
        Func<int?> Getter,
        Action<int?> Setter);
}
