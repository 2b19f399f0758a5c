/*
 * Checks that ReportParser refuses files it cannot read, and finds columns by header alias or by
 * an explicit mapping. It also checks its row handling, and that ReportBatchAggregator merges only
 * reports sharing one header layout.
 */
using System.Text;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.Tests;

public sealed class ParserTests
{
    [Fact]
    public void Refuses_reports_it_cannot_read()
    {
        using var temp = new TempFolder();
        string utf8 = System.IO.Path.Combine(temp.Path, "utf8.csv");
        // UTF-8 with a byte order mark is refused, as are a comma-separated file and a missing
        // file.
        File.WriteAllText(utf8, TempFolder.Header + "\r\nT1\t10001", new UTF8Encoding(true));
        var parser = new ReportParser();

        Assert.Throws<ReportFormatException>(() => parser.Parse(utf8));
        Assert.Throws<ReportFormatException>(() => parser.Parse(temp.Report("comma.csv", "Track #,Recipient Postal", "T1,10001")));
        Assert.Throws<FileNotFoundException>(() => parser.Parse(System.IO.Path.Combine(temp.Path, "gone.csv")));
    }

    [Fact]
    public void Finds_columns_by_alias_and_by_override()
    {
        using var temp = new TempFolder();
        // " Recipient ZIP " matches despite its spaces and wins index 2 over "Dest". The data has
        // a blank line, a short row and a row with an extra field.
        string path = temp.Report("r.csv", "Tracking Number\tDest\t Recipient ZIP \tCommit Dt", "T1\t10001\t10002", "", "T2\t10003\t10004\t12/01/2026\textra");

        var report = new ReportParser().Parse(path);
        Assert.Equal(2, report.Columns[LogicalColumn.RecipientPostal]);
        Assert.Equal(0, report.Columns[LogicalColumn.TrackingNumber]);
        Assert.Empty(report.Diagnostics.MissingRequired);
        Assert.Contains(LogicalColumn.CommitTime, report.Diagnostics.MissingOptional);
        // The blank line is skipped, a short row reads "" past its end and an extra field is dropped.
        Assert.Equal(2, report.Rows.Count);
        Assert.Equal("", report.Rows[0].Get(3));
        Assert.Equal("12/01/2026", report.Rows[1].Get(report.Columns[LogicalColumn.CommitDate]));
        Assert.Equal(path, report.Rows[1].SourcePath);

        // "dest" matches "Dest" regardless of case, but "Track" does not match "Tracking Number".
        // The mapping replaces the alias lookup for that column, leaving it null.
        var mapped = new ReportParser().Parse(path, new Dictionary<LogicalColumn, string> { [LogicalColumn.RecipientPostal] = "dest", [LogicalColumn.TrackingNumber] = "Track" });
        Assert.Equal(1, mapped.Columns[LogicalColumn.RecipientPostal]);
        Assert.Null(mapped.Columns[LogicalColumn.TrackingNumber]);
        Assert.Equal([LogicalColumn.TrackingNumber], mapped.Diagnostics.MissingRequired);
    }

    [Fact]
    public void Combines_reports_of_one_layout_only()
    {
        using var temp = new TempFolder();
        var parser = new ReportParser();
        var first = parser.Parse(temp.Report("a.csv", TempFolder.Header, "T1\t10001", "T2\t10002"));
        // The upper-cased header still combines, so the layout check ignores case.
        var second = parser.Parse(temp.Report("b.csv", TempFolder.Header.ToUpperInvariant(), "T3\t10003"));

        var combined = ReportBatchAggregator.Combine([first, second]);
        Assert.Equal(["T1", "T2", "T3"], combined.Rows.Select(row => row.Get(0)));
        Assert.Equal([first.SourcePath, second.SourcePath], combined.SourcePaths);
        // HonestDataRows is summed across the reports.
        Assert.Equal(3, combined.Diagnostics.HonestDataRows);
        Assert.Equal("2 reports loaded", combined.SourceDisplayName);

        var other = parser.Parse(temp.Report("c.csv", "Track #\tRecipient ZIP", "T4\t10001"));
        // A different header row makes Combine throw.
        Assert.Throws<ReportFormatException>(() => ReportBatchAggregator.Combine([first, other]));
    }
}
