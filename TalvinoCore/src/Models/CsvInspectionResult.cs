namespace Talvino.Core.Models
{
    /// <summary>
    /// Result of inspecting a CSV file's header row and sample data for summary/mapping UI.
    /// </summary>
    public sealed class CsvInspectionResult
    {
        /// <summary>The detected source format (Talvino, Bitwarden, 1Password, etc.).</summary>
        public required CsvSourceFormat DetectedFormat { get; init; }

        /// <summary>The detected delimiter character.</summary>
        public required char Delimiter { get; init; }

        /// <summary>Actual column names from the CSV header row.</summary>
        public required IReadOnlyList<string> HeaderColumns { get; init; }

        /// <summary>All rows read from the file, including the header row when present.</summary>
        public required IReadOnlyList<IReadOnlyList<string>> AllRows { get; init; }

        /// <summary>The number of columns: max across all rows, or 0 if empty.</summary>
        public int ColumnCount => AllRows.Count > 0
            ? AllRows.Max(r => r.Count)
            : 0;

        /// <summary>Suggested column mapping based on header names (auto-detect).</summary>
        public required CsvColumnMapping SuggestedMapping { get; init; }

        /// <summary>
        /// Returns the number of data rows.
        /// When hasHeaderRow is true, the first row is a header and everything else is data.
        /// When false, ALL rows are data.
        /// </summary>
        public int GetDataRowCount(bool hasHeaderRow) => hasHeaderRow
            ? Math.Max(0, AllRows.Count - 1)
            : AllRows.Count;
    }
}
