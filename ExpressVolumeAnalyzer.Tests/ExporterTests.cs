/*
 * Checks WorkbookExporter's output by reopening the files with ClosedXML. The summary and stop
 * workbooks are named from the report's folder, the commit date and the view name, and a taken
 * name gets a numeric suffix. Leading zeros in ZIP codes survive, and an empty stop list is
 * refused without writing a file.
 */
using ClosedXML.Excel;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.Tests;

public sealed class ExporterTests
{
    /// <summary>
    /// T1 and T2 share an address in 01234, making one stop of two packages. The leading zero tests
    /// text handling.
    /// </summary>
    private static AnalysisResult Analyze(TempFolder temp) =>
        new ReportAnalyzer().Analyze(
            new ReportParser().Parse(temp.Report("route.csv",
                TempFolder.Header,
                "T1\t01234\t12/01/2026\t10:30\t1 Main St\tIn transit\tPriority",
                "T2\t01234\t12/01/2026\t10:30\t1 Main St\tIn transit\tPriority",
                "T3\t10001\t12/01/2026\t12:00\t2 Oak Ave\tIn transit\tStandard")),
            new FilterOptions { ZipCodes = ["01234", "10001"] });

    [Fact]
    public void Export_writes_the_summary_workbook_beside_the_report()
    {
        using var temp = new TempFolder();
        var result = Analyze(temp);
        var exporter = new WorkbookExporter();

        string path = exporter.Export(result, DateTimeOffset.Now);
        Assert.Equal(Path.Combine(temp.Path, "Express_Volume_Summary_2026-12-01.xlsx"), path);
        using (var workbook = new XLWorkbook(path))
        {
            var total = workbook.Worksheet("Summary").Column(1).CellsUsed().First(cell => cell.GetString() == "Final matching packages");
            Assert.Equal(3, total.CellRight().GetValue<int>());
            Assert.Equal("T1", workbook.Worksheet("Filtered Packages").Cell(2, 1).GetString());
        }

        // The first file already exists, so the second export gets "_2".
        Assert.EndsWith("Express_Volume_Summary_2026-12-01_2.xlsx", exporter.Export(result, DateTimeOffset.Now));
    }

    [Fact]
    public void ExportStops_writes_the_stops_and_refuses_an_empty_view()
    {
        using var temp = new TempFolder();
        var result = Analyze(temp);
        var exporter = new WorkbookExporter();

        string path = exporter.ExportStops(result, result.EstimatedStopDetails, "North / East", DateTimeOffset.Now);
        // The space, slash and space in the view name each become an underscore.
        Assert.Equal(Path.Combine(temp.Path, "Estimated_Stops_North___East_2026-12-01.xlsx"), path);
        using (var workbook = new XLWorkbook(path))
        {
            var sheet = workbook.Worksheet("Estimated Stops");
            // The ZIP cell is text, so "01234" keeps its zero. Row 7 is the first stop row.
            Assert.Equal(XLDataType.Text, sheet.Cell(7, 1).DataType);
            Assert.Equal(("01234", 2), (sheet.Cell(7, 1).GetString(), sheet.Cell(7, 3).GetValue<int>()));
            Assert.Equal("10001", sheet.Cell(8, 1).GetString());
        }

        Assert.Throws<InvalidOperationException>(() => exporter.ExportStops(result, [], "Empty", DateTimeOffset.Now));
        // Only the report and the one stop workbook exist, so the refused export wrote nothing.
        Assert.Equal(2, Directory.GetFiles(temp.Path).Length);
    }
}
