namespace ExpressVolumeAnalyzer.Core;

public sealed record ImportedReport(
    string SourcePath,
    string[] Headers,
    IReadOnlyList<ReportRow> Rows,
    ColumnMap Columns,
    ImportDiagnostics Diagnostics)
{
    /// <summary>
    /// Defaults to a one-item list holding SourcePath; a merged import sets several paths, which
    /// switches the display name to a count.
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
    /// <summary>
    /// No initializer, so this stays null unless the caller sets it.
    /// </summary>
    public HashSet<string> SelectedTimeKeys { get; init; }
    public bool ExcludeDelivered { get; init; } = true;
    /// <summary>
    /// Ordinal comparison: postal codes match only when identical character for character.
    /// </summary>
    public HashSet<string> ZipCodes { get; init; } = new(StringComparer.Ordinal);
}

public sealed record SummaryGroup(string Label, int PackageCount, int EstimatedUniqueStops, double? PackagesPerStop = null);
