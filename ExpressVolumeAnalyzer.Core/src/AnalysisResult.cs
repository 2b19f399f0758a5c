/*
 * Holds the outcome of one analysis pass: the source report, the options used, the rows that
 * survived filtering, their grouped summaries and stop estimates, and the counters and labels for
 * display. Counters default to zero and the labels to "All" text when left unset.
 */
namespace ExpressVolumeAnalyzer.Core;

public sealed class AnalysisResult
{
    /// <summary>
    /// Each required property must be set in the object initializer, and init-only setters keep the
    /// result fixed afterwards.
    /// </summary>
    public required ImportedReport Report { get; init; }
    public required FilterOptions Options { get; init; }
    public required IReadOnlyList<ReportRow> FilteredRows { get; init; }
    public required IReadOnlyList<DateOption> AvailableDates { get; init; }
    public required IReadOnlyList<TimeOption> AvailableTimes { get; init; }
    public required IReadOnlyList<SummaryGroup> ByZip { get; init; }
    public required IReadOnlyList<SummaryGroup> ByDate { get; init; }
    public required IReadOnlyList<SummaryGroup> ByTime { get; init; }
    public required IReadOnlyList<SummaryGroup> ByService { get; init; }
    public required IReadOnlyList<EstimatedStop> EstimatedStopDetails { get; init; }
    public int SourceRows { get; init; }
    public int ZipMatchingRows { get; init; }
    /// <summary>
    /// This count is computed from FilteredRows, so it always matches the rows actually returned.
    /// </summary>
    public int FinalMatchingPackages => FilteredRows.Count;
    public int EstimatedUniqueStops { get; init; }
    public int DuplicateRowsRemoved { get; init; }
    public int DeliveredRowsExcluded { get; init; }
    public int InvalidZipRows { get; init; }
    public int MissingTrackingNumbers { get; init; }
    public int MissingAddresses { get; init; }
    public DateOnly? EffectiveSelectedDate { get; init; }
    /// <summary>
    /// These defaults apply whenever the initializer leaves the display labels unset.
    /// </summary>
    public string ActiveDateDisplay { get; init; } = "All Dates";
    public string ActiveTimesDisplay { get; init; } = "All Times";
}
