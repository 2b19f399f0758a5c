/*
 * Narrows an imported report to rows whose recipient postal code is in a requested set, then
 * summarises those rows by postal code, date, time and service, and estimates delivery stops.
 * Analyze runs a fixed pipeline: it matches postal codes, removes duplicate tracking numbers, can
 * drop delivered rows, then applies a date filter and a time filter. Date options come from rows
 * before the date filter, and time options come only from rows that survive it, so the listed
 * times depend on the chosen date. Stops are rows grouped by postal code plus normalized address,
 * and each row with a blank address counts as its own stop.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ExpressVolumeAnalyzer.Core;

public sealed partial class ReportAnalyzer
{
    /// <summary>
    /// Used as the date key for rows whose commit date is blank or cannot be parsed, so those rows
    /// still form one selectable group.
    /// </summary>
    public const string InvalidDateKey = "INVALID_DATE";
    public const string InvalidTimeKey = "INVALID_TIME";

    public AnalysisResult Analyze(ImportedReport report, FilterOptions options)
    {
        // Only these two columns are checked here; Status is tested separately before use.
        if (!report.Columns.Has(LogicalColumn.TrackingNumber) || !report.Columns.Has(LogicalColumn.RecipientPostal)) throw new InvalidOperationException("Map the tracking-number and recipient-postal columns before processing.");
        int invalidZip = 0;
        var zipRows = new List<RowInfo>();
        foreach (var row in report.Rows)
        {
            // Every source row with no five-digit run counts toward invalidZip, whether or not its
            // postal code would have matched.
            var zip = NormalizeZip(row.Get(report.Columns[LogicalColumn.RecipientPostal]));
            if (zip is null) invalidZip++;
            else if (options.ZipCodes.Contains(zip)) zipRows.Add(ToInfo(row, report.Columns, zip));
        }
        // Tracking numbers compare case-insensitively, so "ab12" and "AB12" are duplicates, and
        // the first row in source order is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var deduped = new List<RowInfo>();
        int duplicates = 0; int missingTracking = 0;
        foreach (var item in zipRows)
        {
            var tracking = item.Row.Get(report.Columns[LogicalColumn.TrackingNumber]).Trim();
            // Blank tracking numbers can't be compared, so every such row is kept and counted
            // rather than treated as a duplicate.
            if (tracking.Length == 0) { missingTracking++; deduped.Add(item); continue; }
            if (seen.Add(tracking)) deduped.Add(item); else duplicates++;
        }
        int deliveredExcluded = 0;
        // The lambda increments deliveredExcluded, and ToList forces it to run once per row before
        // the count is read; the test is a case-insensitive substring match on the status text.
        var nonDelivered = deduped.Where(item =>
        {
            if (!options.ExcludeDelivered || !report.Columns.Has(LogicalColumn.Status)) return true;
            bool delivered = item.Row.Get(report.Columns[LogicalColumn.Status]).Contains("DELIVERED", StringComparison.OrdinalIgnoreCase);
            if (delivered) deliveredExcluded++;
            return !delivered;
        }).ToList();
        var dates = BuildDateOptions(nonDelivered);
        var effectiveDate = ResolveDate(options, dates);
        var afterDate = nonDelivered.Where(i => DateMatches(i, options.DateMode, effectiveDate)).ToList();
        var times = BuildTimeOptions(afterDate);
        // A null selection means every time present after the date filter, and selected keys are
        // cut down to times that still exist.
        var selectedTimes = options.SelectedTimeKeys is null ? times.Select(t => t.Key).ToHashSet(StringComparer.Ordinal) : options.SelectedTimeKeys.Intersect(times.Select(t => t.Key), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // A non-empty selection that matches no current time falls back to all times, but an
        // empty, non-null selection stays empty and filters out every row.
        if (options.SelectedTimeKeys is { Count: > 0 } && selectedTimes.Count == 0) selectedTimes = times.Select(t => t.Key).ToHashSet(StringComparer.Ordinal);
        var filtered = afterDate.Where(i => selectedTimes.Contains(i.TimeKey)).ToList();
        var stops = BuildStops(filtered);
        // Every requested postal code gets a ByZip entry, including codes with zero rows.
        var sortedZips = options.ZipCodes.OrderBy(z => z, StringComparer.Ordinal).ToArray();
        return new AnalysisResult
        {
            Report = report, Options = options,
            FilteredRows = filtered.Select(i => i.Row).ToArray(),
            AvailableDates = dates, AvailableTimes = times,
            ByZip = sortedZips.Select(z => Group(z, filtered.Where(i => i.Zip == z))).ToArray(),
            ByDate = GroupItems(filtered, i => i.DateDisplay, SortDateLabel),
            ByTime = GroupItems(filtered, i => i.TimeDisplay, SortTimeLabel),
            ByService = GroupItems(filtered, i => string.IsNullOrWhiteSpace(i.Description) ? "Blank/Unknown" : i.Description.Trim()),
            EstimatedStopDetails = stops,
            SourceRows = report.Rows.Count, ZipMatchingRows = zipRows.Count,
            EstimatedUniqueStops = stops.Count, DuplicateRowsRemoved = duplicates,
            DeliveredRowsExcluded = deliveredExcluded, InvalidZipRows = invalidZip,
            MissingTrackingNumbers = missingTracking,
            MissingAddresses = filtered.Count(i => string.IsNullOrWhiteSpace(i.Address)),
            EffectiveSelectedDate = effectiveDate,
            ActiveDateDisplay = DateDisplay(options.DateMode, effectiveDate),
            ActiveTimesDisplay = selectedTimes.Count == times.Count ? "All Times" : selectedTimes.Count == 0 ? "No Times" : string.Join(", ", times.Where(t => selectedTimes.Contains(t.Key)).Select(t => t.Display))
        };
    }

    /// <summary>
    /// Takes the first run of five digits: "12345-6789" gives "12345", "123456" gives "12345", and
    /// "1234" gives null.
    /// </summary>
    public static string? NormalizeZip(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var match = ZipRegex().Match(value.Trim());
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Gives a comparison key: "12 Main St., Apt #4" becomes "12 MAIN ST APT #4", with punctuation
    /// and line breaks turned into single spaces.
    /// </summary>
    public static string NormalizeAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var upper = value.ToUpperInvariant().Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        upper = PunctuationRegex().Replace(upper, " ");
        return WhitespaceRegex().Replace(upper, " ").Trim();
    }

    private static RowInfo ToInfo(ReportRow row, ColumnMap map, string zip)
    {
        // TimeKey holds ticks, so 14:30:00 and 14:30:15 stay separate options even though both
        // display as "2:30 PM".
        var date = ParseDate(row.Get(map[LogicalColumn.CommitDate]));
        var time = ParseTime(row.Get(map[LogicalColumn.CommitTime]));
        return new RowInfo(row, zip, row.Get(map[LogicalColumn.RecipientAddress]), row.Get(map[LogicalColumn.Description]), date, date?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? InvalidDateKey, date?.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) ?? "Blank/Invalid Date", time, time is null ? InvalidTimeKey : $"TIME:{time.Value.Ticks}", time?.ToString("h:mm tt", CultureInfo.InvariantCulture) ?? "Blank/Invalid Time");
    }

    /// <summary>
    /// The listed exact formats are tried first, then a general invariant-culture parse; "3/7/24"
    /// matches "M/d/yy" and gives March 7, 2024.
    /// </summary>
    public static DateOnly? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string[] formats = ["M/d/yyyy", "MM/dd/yyyy", "M/d/yy", "yyyy-MM-dd", "M-d-yyyy"];
        return DateOnly.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var exact) ? exact : DateOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Accepts 24-hour and 12-hour forms with or without seconds before falling back to a general
    /// invariant-culture parse.
    /// </summary>
    public static TimeOnly? ParseTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        string[] formats = ["H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss", "h:mm tt", "hh:mm tt", "h:mm:ss tt", "hh:mm:ss tt"];
        return TimeOnly.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var exact) ? exact : TimeOnly.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Options with a null value sort after all valid dates, and each option carries the row count
    /// for its key.
    /// </summary>
    private static IReadOnlyList<DateOption> BuildDateOptions(IEnumerable<RowInfo> rows) =>
        rows.GroupBy(i => i.DateKey).Select(g => new DateOption(g.Key, g.First().DateDisplay, g.First().Date, g.Count())).OrderBy(d => d.Value is null ? 1 : 0).ThenBy(d => d.Value).ToArray();

    private static IReadOnlyList<TimeOption> BuildTimeOptions(IEnumerable<RowInfo> rows) =>
        rows.GroupBy(i => i.TimeKey).Select(g => new TimeOption(g.Key, g.First().TimeDisplay, g.First().Time, g.Count())).OrderBy(t => t.Value is null ? 1 : 0).ThenBy(t => t.Value).ToArray();

    /// <summary>
    /// SpecificDate is honoured only when some row has that date, and AllDates and BlankOrInvalid
    /// always resolve to null.
    /// </summary>
    private static DateOnly? ResolveDate(FilterOptions options, IReadOnlyList<DateOption> dates)
    {
        if (options.DateMode == DateFilterMode.SpecificDate)
        {
            if (options.SelectedDate is { } selected && dates.Any(d => d.Value == selected)) return options.SelectedDate;
        }
        // A specific date not present in the data falls back to the same rule as MostCommon: the
        // valid date with the most rows, ties broken by the earliest date. If no row has a valid
        // date, the result is null.
        return options.DateMode is DateFilterMode.MostCommon or DateFilterMode.SpecificDate ? dates.Where(d => d.Value is not null).OrderByDescending(d => d.Count).ThenBy(d => d.Value).FirstOrDefault()?.Value : null;
    }

    /// <summary>
    /// In MostCommon or SpecificDate mode a null effective date matches rows whose own date is
    /// null.
    /// </summary>
    private static bool DateMatches(RowInfo item, DateFilterMode mode, DateOnly? effective) => mode switch
    {
        DateFilterMode.AllDates => true,
        DateFilterMode.BlankOrInvalid => item.Date is null,
        _ => item.Date == effective
    };

    private static string DateDisplay(DateFilterMode mode, DateOnly? value) => mode switch
    {
        DateFilterMode.AllDates => "All Dates",
        DateFilterMode.BlankOrInvalid => "Blank/Invalid Date",
        _ => value?.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) ?? "No valid date"
    };

    /// <summary>
    /// Rows per stop: 6 rows over 4 stops gives 1.5, and an empty group gives 0 rather than
    /// dividing by zero.
    /// </summary>
    private static SummaryGroup Group(string label, IEnumerable<RowInfo> source)
    {
        var rows = source.ToList();
        int stops = CountStops(rows);
        return new SummaryGroup(label, rows.Count, stops, stops == 0 ? 0 : (double)rows.Count / stops);
    }

    /// <summary>
    /// Without an order function, labels sort case-insensitively; with one, each label is mapped to
    /// a sort key such as a tick count.
    /// </summary>
    private static IReadOnlyList<SummaryGroup> GroupItems(IEnumerable<RowInfo> rows, Func<RowInfo, string> key, Func<string, object>? order = null)
    {
        var groups = rows.GroupBy(key).Select(g => Group(g.Key, g));
        return (order is null ? groups.OrderBy(g => g.Label, StringComparer.OrdinalIgnoreCase) : groups.OrderBy(g => order(g.Label))).ToArray();
    }

    /// <summary>
    /// Parses a display label such as "2:30 PM" back into ticks, and "Blank/Invalid Time" fails, so
    /// it sorts last.
    /// </summary>
    private static object SortTimeLabel(string value) => TimeOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.Ticks : long.MaxValue;

    /// <summary>
    /// Labels that fail to parse, such as "Blank/Invalid Date", sort after every real date.
    /// </summary>
    private static object SortDateLabel(string value) => DateOnly.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.DayNumber : int.MaxValue;

    /// <summary>
    /// Rows for "12 Main St." and "12 MAIN ST" in one postal code share one key, so those two plus
    /// two blank-address rows give 1 + 2 = 3 stops.
    /// </summary>
    private static int CountStops(IEnumerable<RowInfo> rows)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        int missing = 0;
        foreach (var row in rows)
        {
            var address = NormalizeAddress(row.Address);
            if (address.Length == 0) missing++; else keys.Add($"{row.Zip}|{address}");
        }
        return keys.Count + missing;
    }

    /// <summary>
    /// Uses the same key as CountStops, and blank addresses add source path and row number, so each
    /// stays a separate stop.
    /// </summary>
    private static IReadOnlyList<EstimatedStop> BuildStops(IEnumerable<RowInfo> source) =>
        source.ToList().GroupBy(row =>
        {
            var address = NormalizeAddress(row.Address);
            return address.Length == 0
                ? $"{row.Zip}|MISSING|{row.Row.SourcePath}|{row.Row.SourceRowNumber}"
                : $"{row.Zip}|{address}";
        }).Select(group =>
        {
            var first = group.First();
            bool missing = string.IsNullOrWhiteSpace(first.Address);
            // Shows the first row's own spelling and case, with only whitespace collapsed, not the
            // normalized key.
            string address = missing ? "Address unavailable (unverified stop)" : DisplayAddress(first.Address);
            string dates = string.Join(", ", group.Select(row => row.DateDisplay).Distinct().OrderBy(SortDateLabel));
            string times = string.Join(", ", group.Select(row => row.TimeDisplay).Distinct().OrderBy(SortTimeLabel));
            string services = string.Join(", ", group.Select(row => string.IsNullOrWhiteSpace(row.Description) ? "Blank/Unknown" : row.Description.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
            // Results are ordered by postal code, then rows with addresses before missing ones
            // (false sorts first), then by address.
            return new EstimatedStop(first.Zip, address, group.Count(), dates, times, services, missing);
        }).OrderBy(stop => stop.ZipCode, StringComparer.Ordinal).ThenBy(stop => stop.IsAddressMissing).ThenBy(stop => stop.Address, StringComparer.OrdinalIgnoreCase).ToArray();

    private static string DisplayAddress(string value) => WhitespaceRegex().Replace(value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '), " ").Trim();

    /// <summary>
    /// Unanchored, so the five digits may sit anywhere in the value.
    /// </summary>
    [GeneratedRegex(@"\d{5}")] private static partial Regex ZipRegex();
    /// <summary>
    /// Only uppercase letters survive, so NormalizeAddress must upper-case the text before applying
    /// this.
    /// </summary>
    [GeneratedRegex(@"[^A-Z0-9#]")] private static partial Regex PunctuationRegex();
    [GeneratedRegex(@"\s+")] private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Holds each matched row with its parsed values and precomputed keys and labels, so grouping
    /// doesn't re-parse.
    /// </summary>
    private sealed record RowInfo(ReportRow Row, string Zip, string Address, string Description, DateOnly? Date, string DateKey, string DateDisplay, TimeOnly? Time, string TimeKey, string TimeDisplay);
}
