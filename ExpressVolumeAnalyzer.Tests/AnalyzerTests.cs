/*
 * Checks ReportAnalyzer against a fixed tab-separated sample, parsed from a temporary file and
 * limited to ZIP codes 10001 and 10002. The sample holds a repeated tracking number differing only
 * in case and spaces, a ZIP+4 code, a delivered row, an invalid ZIP and an unlisted ZIP, a second
 * date, and a row with a blank date and address. Each case can therefore be traced to one filter.
 * The tests cover the date modes, commit time selection and the ordering of date labels.
 */
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.Tests;

public sealed class AnalyzerTests
{
    /// <summary>
    /// Eight data rows follow the header, which is why SourceRows is 8.
    /// </summary>
    private static readonly string[] Sample =
    [
        TempFolder.Header,
        "T1\t10001\t12/01/2026\t10:30\t1 Main St\tIn transit\tPriority",
        " t1 \t10001\t12/01/2026\t10:30\t1 Main St\tIn transit\tPriority",
        "T2\t10001-4411\t12/01/2026\t2:00 PM\t1 MAIN ST.\tIn transit\tStandard",
        "T3\t10002\t12/01/2026\t10:30\t5 Oak Ave\tDelivered\tPriority",
        "T4\tN/A\t12/01/2026\t10:30\t8 Elm St\tIn transit\tPriority",
        "T5\t10002\t12/02/2026\t10:30\t9 Elm St\tIn transit\tPriority",
        "T6\t10001\t\t10:30\t\tIn transit\tPriority",
        "T7\t99999\t12/01/2026\t10:30\t3 Bay Rd\tIn transit\tPriority"
    ];

    /// <summary>
    /// ExcludeDelivered is left at its default, which the assertions below show excludes delivered
    /// rows.
    /// </summary>
    private static AnalysisResult Analyze(TempFolder temp, DateFilterMode mode, DateOnly? date = null, HashSet<string>? times = null) =>
        new ReportAnalyzer().Analyze(new ReportParser().Parse(temp.Report("r.csv", Sample)), new FilterOptions
        {
            DateMode = mode,
            SelectedDate = date,
            SelectedTimeKeys = times,
            ZipCodes = ["10001", "10002"]
        });

    [Fact]
    public void Counts_packages_and_stops_for_the_most_common_date()
    {
        using var temp = new TempFolder();
        var result = Analyze(temp, DateFilterMode.MostCommon);

        Assert.Equal(new DateOnly(2026, 12, 1), result.EffectiveSelectedDate);
        // Trace: " t1 " repeats T1, and T2's ZIP+4 normalises to 10001. T3 is delivered, T4 is
        // invalid, T5 has another date, T6 has a blank date and T7 is not listed. The six matching
        // rows are T1, t1, T2, T3, T5 and T6.
        Assert.Equal(["T1", "T2"], result.FilteredRows.Select(row => row.Get(0)));
        Assert.Equal(1, result.EstimatedUniqueStops);
        Assert.Equal(8, result.SourceRows);
        Assert.Equal(6, result.ZipMatchingRows);
        Assert.Equal(1, result.DuplicateRowsRemoved);
        Assert.Equal(1, result.DeliveredRowsExcluded);
        Assert.Equal(1, result.InvalidZipRows);
        // "1 Main St" and "1 MAIN ST." count as one stop holding both packages.
        var stop = Assert.Single(result.EstimatedStopDetails);
        Assert.Equal(("10001", 2, "10:30 AM, 2:00 PM", "Priority, Standard"), (stop.ZipCode, stop.PackageCount, stop.CommitTimes, stop.Services));
        // Every listed ZIP code appears, even with zero packages.
        Assert.Equal([("10001", 2), ("10002", 0)], result.ByZip.Select(group => (group.Label, group.PackageCount)));
    }

    [Fact]
    public void Date_modes_choose_their_rows()
    {
        using var temp = new TempFolder();
        // AllDates: six matching rows minus the repeat and the delivered row leave T1, T2, T5 and
        // T6.
        Assert.Equal(4, Analyze(temp, DateFilterMode.AllDates).FinalMatchingPackages);

        var specific = Analyze(temp, DateFilterMode.SpecificDate, new DateOnly(2026, 12, 2));
        Assert.Equal(["T5"], specific.FilteredRows.Select(row => row.Get(0)));
        // A date that is not in the report falls back to the most common one.
        Assert.Equal(new DateOnly(2026, 12, 1), Analyze(temp, DateFilterMode.SpecificDate, new DateOnly(2026, 12, 25)).EffectiveSelectedDate);

        var blank = Analyze(temp, DateFilterMode.BlankOrInvalid);
        Assert.Equal(["T6"], blank.FilteredRows.Select(row => row.Get(0)));
        // A row without an address is a stop of its own and counts as missing.
        Assert.True(Assert.Single(blank.EstimatedStopDetails).IsAddressMissing);
        Assert.Equal(1, blank.MissingAddresses);
    }

    [Fact]
    public void Time_selection_keeps_the_chosen_times()
    {
        using var temp = new TempFolder();
        var all = Analyze(temp, DateFilterMode.MostCommon);
        // "10:30" is displayed as "10:30 AM", and times are ordered so that index 1 is 2:00 PM.
        Assert.Equal(["10:30 AM", "2:00 PM"], all.AvailableTimes.Select(time => time.Display));
        string afternoon = all.AvailableTimes[1].Key;

        var one = Analyze(temp, DateFilterMode.MostCommon, times: [afternoon]);
        Assert.Equal(["T2"], one.FilteredRows.Select(row => row.Get(0)));
        Assert.Equal("2:00 PM", one.ActiveTimesDisplay);

        // An empty set selects no time, unlike null.
        var none = Analyze(temp, DateFilterMode.MostCommon, times: []);
        Assert.Equal((0, "No Times"), (none.FinalMatchingPackages, none.ActiveTimesDisplay));

        // Times that the date filter left out give every remaining time again.
        var gone = Analyze(temp, DateFilterMode.MostCommon, times: [ReportAnalyzer.InvalidTimeKey]);
        Assert.Equal((2, "All Times"), (gone.FinalMatchingPackages, gone.ActiveTimesDisplay));
    }

    [Fact]
    public void Commit_dates_are_ordered_by_date()
    {
        using var temp = new TempFolder();
        // The stops group by address: 7 Pine Rd holds T1 and T2, and 9 Pine Rd holds T3 and T4.
        // The unparsable "soon" becomes the blank or invalid date, which sorts last.
        var report = new ReportParser().Parse(temp.Report("r.csv",
            TempFolder.Header,
            "T1\t10001\t12/02/2026\t10:30\t7 Pine Rd\t\t",
            "T2\t10001\t11/30/2026\t10:30\t7 Pine Rd\t\t",
            "T3\t10001\t12/10/2026\t10:30\t9 Pine Rd\t\t",
            "T4\t10001\tsoon\t10:30\t9 Pine Rd\t\t"));
        var result = new ReportAnalyzer().Analyze(report, new FilterOptions { DateMode = DateFilterMode.AllDates, ZipCodes = ["10001"] });

        Assert.Equal("November 30, 2026, December 2, 2026", result.EstimatedStopDetails[0].CommitDates);
        Assert.Equal("December 10, 2026, Blank/Invalid Date", result.EstimatedStopDetails[1].CommitDates);
        Assert.Equal(["November 30, 2026", "December 2, 2026", "December 10, 2026", "Blank/Invalid Date"], result.ByDate.Select(group => group.Label));
    }
}
