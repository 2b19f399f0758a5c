/*
 * Holds the data shapes for an imported report and its filtering. ImportedReport bundles the
 * headers, the rows, a ColumnMap that turns logical columns into cell indexes, and the import
 * diagnostics. FilterOptions carries the date, time, delivery and ZIP selections, and SummaryGroup
 * holds the counts for each group.
 */
namespace ExpressVolumeAnalyzer.Core;

public sealed record ImportedReport(
    string SourcePath,
    string[] Headers,
    IReadOnlyList<ReportRow> Rows,
    ColumnMap Columns,
    ImportDiagnostics Diagnostics)
{
    /// <summary>
    /// SourcePaths defaults to a one-element list holding SourcePath, and an initializer can
    /// replace it with several paths. SourceDisplayName then switches from the file name to a
    /// count, so three paths show "3 reports loaded".
    /// </summary>
    public IReadOnlyList<string> SourcePaths { get; init; } = [SourcePath];
    public string SourceDisplayName => SourcePaths.Count == 1 ? Path.GetFileName(SourcePath) : $"{SourcePaths.Count} reports loaded";
}

public sealed record DateOption(string Key, string Display, DateOnly? Value, int Count);
public sealed record TimeOption(string Key, string Display, TimeOnly? Value, int Count);

public sealed class FilterOptions
{
    public DateFilterMode DateMode { get; init; }
    public DateOnly? SelectedDate { get; init; }
    public HashSet<string>? SelectedTimeKeys { get; init; }
    public bool ExcludeDelivered { get; init; } = true;
    /// <summary>
    /// ZIP codes match ordinally and exactly, so "10001" and " 10001" would be separate entries.
    /// </summary>
    public HashSet<string> ZipCodes { get; init; } = new(StringComparer.Ordinal);
}

/// <summary>
/// PackagesPerStop stays null unless the caller supplies a ratio.
/// </summary>
public sealed record SummaryGroup(string Label, int PackageCount, int EstimatedUniqueStops, double? PackagesPerStop = null);

/// <summary>
/// One data row of a report. Get gives "" for an unmapped column, a cell past the row's end or a
/// missing cell, so callers can trim and search the result directly.
/// </summary>
public sealed record ReportRow(int SourceRowNumber, string?[] Cells)
{
    public string SourcePath { get; init; } = string.Empty;
    public string Get(int? index) => index is int i && i < Cells.Length ? Cells[i] ?? string.Empty : string.Empty;
}

public sealed class ColumnMap(IReadOnlyDictionary<LogicalColumn, int> indexes)
{
    public bool Has(LogicalColumn column) => indexes.ContainsKey(column);
    /// <summary>
    /// An unmapped column gives null here, and ReportRow.Get turns that null into an empty string.
    /// </summary>
    public int? this[LogicalColumn column] => indexes.TryGetValue(column, out int index) ? index : null;
}

public sealed record ImportDiagnostics(
    string EncodingName,
    string Delimiter,
    int HeaderCount,
    int HonestDataRows,
    int EmptyLinesSkipped,
    IReadOnlyList<LogicalColumn> MissingRequired,
    IReadOnlyList<LogicalColumn> MissingOptional);

public static class DefaultConfiguration
{
    public static IReadOnlyList<string> ZipCodes { get; } = ["10001", "10002", "10003"];
}

public enum LogicalColumn
{
    TrackingNumber,
    RecipientPostal,
    CommitDate,
    CommitTime,
    RecipientAddress,
    Status,
    Description
}

public enum DateFilterMode
{
    MostCommon,
    AllDates,
    SpecificDate,
    BlankOrInvalid
}
