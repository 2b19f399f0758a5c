/*
 * Drives MainViewModel end to end with the real parser, analyzer, exporter, settings store and
 * log, all rooted in one temporary folder per test. A second view model from NewViewModel reads
 * what the first saved, standing in for a later start. LoadedViewModel loads four rows: T1 and T2
 * at one address and date with different times, a delivered T3 in 10002, and T4 in 10003 on a
 * later date.
 */
using ExpressVolumeAnalyzer.App;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.Tests;

public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, disposed
    /// through IDisposable.
    /// </summary>
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>
    /// Settings and logs go under "settings", apart from the report files.
    /// </summary>
    private MainViewModel NewViewModel() => new(
        new ReportParser(), new ReportAnalyzer(), new WorkbookExporter(),
        new SettingsStore(Path.Combine(_temp.Path, "settings")), new PrivacyLog(Path.Combine(_temp.Path, "settings", "Logs")));

    private async Task<MainViewModel> LoadedViewModel()
    {
        var viewModel = NewViewModel();
        await viewModel.LoadReportsAsync([_temp.Report("route.csv",
            TempFolder.Header,
            "T1\t10001\t12/01/2026\t10:30\t1 Main St\tIn transit\tPriority",
            "T2\t10001\t12/01/2026\t12:00\t1 Main St\tIn transit\tPriority",
            "T3\t10002\t12/01/2026\t10:30\t5 Oak Ave\tDelivered\tStandard",
            "T4\t10003\t12/02/2026\t10:30\t9 Elm St\tIn transit\tStandard")], null, default);
        return viewModel;
    }

    [Fact]
    public async Task Loads_and_combines_several_reports()
    {
        var viewModel = NewViewModel();
        string first = _temp.Report("a.csv", TempFolder.Header, "T1\t10001\t12/01/2026\t10:30\t1 Main St\t\t");
        string second = _temp.Report("b.csv", TempFolder.Header, "T2\t10002\t12/01/2026\t10:30\t2 Oak Ave\t\t", "T3\t10002\t12/01/2026\t10:30\t2 Oak Ave\t\t");

        var report = await viewModel.LoadReportsAsync([first, second], null, default);

        // Three packages; T2 and T3 share an address, giving two stops.
        Assert.Equal("2 reports loaded", report.SourceDisplayName);
        Assert.Equal((3, 2), (viewModel.Result!.FinalMatchingPackages, viewModel.Result.EstimatedUniqueStops));
        Assert.Equal(_temp.Path, viewModel.InitialFolder);
        // Exactly one log line, which names only the first file and counts.
        string line = Assert.Single(File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(_temp.Path, "settings", "Logs")))));
        Assert.Contains("operation=load file=a.csv files=2 rows=3 missingRequired=0", line);
    }

    [Fact]
    public async Task A_column_mapping_is_used_and_remembered_for_the_header_row()
    {
        // "Track #" is recognised, but "Dest ZIP" is not, so only the recipient postal column is
        // missing.
        string path = _temp.Report("dest.csv", "Track #\tDest ZIP", "T1\t10001", "T2\t10002");
        var viewModel = NewViewModel();

        var first = await viewModel.LoadReportsAsync([path], null, default);
        Assert.Equal([LogicalColumn.RecipientPostal], first.Diagnostics.MissingRequired);
        // The load skipped processing, so no result exists.
        Assert.Null(viewModel.Result);

        await viewModel.LoadReportsAsync([path], new Dictionary<LogicalColumn, string> { [LogicalColumn.TrackingNumber] = "Track #", [LogicalColumn.RecipientPostal] = "Dest ZIP" }, default);
        Assert.Equal(2, viewModel.Result!.FinalMatchingPackages);

        // The fresh view model gives no mapping; the first parse misses the column, and the
        // mapping saved under this header row is applied.
        var later = NewViewModel();
        var again = await later.LoadReportsAsync([path], null, default);
        Assert.Empty(again.Diagnostics.MissingRequired);
        Assert.Equal(2, later.Result!.FinalMatchingPackages);
    }

    [Fact]
    public void Zip_codes_are_added_removed_restored_and_saved()
    {
        var viewModel = NewViewModel();
        // Separators are mixed, "20001-1234" becomes "20001", and "abc" is dropped. "none here"
        // adds nothing, and removing null does nothing.
        viewModel.AddZipCodes("10005, 10004;10001\n20001-1234 abc");
        viewModel.AddZipCodes("none here");
        viewModel.RemoveZip("10002");
        viewModel.RemoveZip(null);

        string[] expected = ["10001", "10003", "10004", "10005", "20001"];
        Assert.Equal(expected, viewModel.ZipCodes);
        // A fresh view model reads the saved list.
        Assert.Equal(expected, NewViewModel().ZipCodes);
        Assert.Contains(viewModel.PlanningChoices, choice => choice.Name == "ZIP 20001");

        viewModel.RestoreDefaultZips();
        Assert.Equal(DefaultConfiguration.ZipCodes, NewViewModel().ZipCodes);
    }

    [Fact]
    public async Task Reprocess_applies_the_filters_and_saves_them()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => NewViewModel().ReprocessAsync(false));
        var viewModel = await LoadedViewModel();
        // The default mode picks 12/01 and excludes delivered rows, leaving T1 and T2.
        Assert.Equal((new DateOnly(2026, 12, 1), 2), (viewModel.SelectedDate, viewModel.Result!.FinalMatchingPackages));

        viewModel.DateMode = DateFilterMode.AllDates;
        viewModel.ExcludeDelivered = false;
        await viewModel.ReprocessAsync(false);
        Assert.Equal(4, viewModel.Result.FinalMatchingPackages);
        Assert.All(viewModel.TimeOptions, option => Assert.True(option.IsSelected));

        // Unchecking the second time, 12:00, drops T2.
        viewModel.TimeOptions[1].IsSelected = false;
        await viewModel.ReprocessAsync(false);
        Assert.Equal(["T1", "T3", "T4"], viewModel.Result.FilteredRows.Select(row => row.Get(0)));

        // Unchecking all gives an empty key set rather than null, so no package matches.
        viewModel.SelectAllTimes(false);
        await viewModel.ReprocessAsync(false);
        Assert.Equal(0, viewModel.Result.FinalMatchingPackages);

        // A later start restores the mode, the cleared times and the delivered setting.
        var later = await LoadedViewModel();
        Assert.Equal((DateFilterMode.AllDates, false, 0), (later.DateMode, later.ExcludeDelivered, later.Result!.FinalMatchingPackages));
        Assert.All(later.TimeOptions, option => Assert.False(option.IsSelected));
    }

    [Fact]
    public async Task Exports_the_summary_workbook_beside_the_report()
    {
        var viewModel = await LoadedViewModel();
        await viewModel.ExportAsync();

        Assert.Equal(Path.Combine(_temp.Path, "Express_Volume_Summary_2026-12-01.xlsx"), viewModel.LastOutputPath);
        Assert.True(File.Exists(viewModel.LastOutputPath));
    }

    [Fact]
    public async Task Exports_the_stops_of_a_zip_group()
    {
        var viewModel = await LoadedViewModel();
        viewModel.SaveZipGroups([new ZipGroupDefinition { Name = "Downtown", ZipCodes = ["10001", "10003"] }]);
        viewModel.SelectedPlanningChoice = viewModel.PlanningChoices.Single(choice => choice.Name == "Downtown");

        await viewModel.ExportPlanningStopsAsync();
        Assert.Equal(Path.Combine(_temp.Path, "Estimated_Stops_Downtown_2026-12-01.xlsx"), viewModel.LastOutputPath);
        // The choice key was saved by the export, so a fresh view model selects the group again.
        Assert.Equal("Downtown", NewViewModel().SelectedPlanningChoice!.Name);

        // The delivered package was the only one in 10002, so that view has no stops.
        viewModel.SelectedPlanningChoice = viewModel.PlanningChoices.Single(choice => choice.Name == "ZIP 10002");
        await Assert.ThrowsAsync<InvalidOperationException>(viewModel.ExportPlanningStopsAsync);
    }
}
