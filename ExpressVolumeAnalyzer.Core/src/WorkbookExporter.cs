/*
 * Writes analysis results to Excel workbooks with ClosedXML. One workbook has a summary sheet and
 * a sheet of the filtered packages; the other holds a table of estimated stops for one ZIP
 * selection. Both exports save beside the source report and take a file name that no existing file
 * uses yet. The summary sheet is built top-down by helpers that share a row counter passed by ref,
 * and each helper moves the counter past what it wrote, so the order of the calls decides the
 * layout. Each export returns the saved path.
 */
using ClosedXML.Excel;

namespace ExpressVolumeAnalyzer.Core;

public sealed class WorkbookExporter
{
    public string Export(AnalysisResult result, DateTimeOffset generatedAt)
    {
        // Output goes beside the source report, named like the stop list, from the effective
        // selected date or else the local date of generation.
        string directory =
            Path.GetDirectoryName(result.Report.SourcePath)
            ?? Environment.CurrentDirectory;

        DateOnly date =
            result.EffectiveSelectedDate
            ?? DateOnly.FromDateTime(generatedAt.LocalDateTime);

        string output = UniquePath(
            directory,
            $"Express_Volume_Summary_{date:yyyy-MM-dd}",
            ".xlsx");

        using XLWorkbook workbook = new();
        // Worksheets.Add appends, so the summary becomes the first tab and the package list the
        // second.
        WriteSummary(workbook.Worksheets.Add("Summary"), result, generatedAt);
        WritePackages(workbook.Worksheets.Add("Filtered Packages"), result);
        workbook.SaveAs(output);

        return output;
    }

    public string ExportStops(
        AnalysisResult result,
        IReadOnlyList<EstimatedStop> stops,
        string selectionName,
        DateTimeOffset generatedAt)
    {
        // An empty stop list is rejected before any path is chosen or any file is written.
        if (stops.Count == 0)
        {
            throw new InvalidOperationException(
                "The selected ZIP view has no estimated stops to export.");
        }

        string directory =
            Path.GetDirectoryName(result.Report.SourcePath)
            ?? Environment.CurrentDirectory;

        DateOnly date =
            result.EffectiveSelectedDate
            ?? DateOnly.FromDateTime(generatedAt.LocalDateTime);

        // Only the file name uses the cleaned selection; cell B2 keeps the raw selection name.
        string safeSelection = SafeFileComponent(selectionName);

        string output = UniquePath(
            directory,
            $"Estimated_Stops_{safeSelection}_{date:yyyy-MM-dd}",
            ".xlsx");

        using XLWorkbook workbook = new();
        IXLWorksheet sheet = workbook.Worksheets.Add("Estimated Stops");

        // Layout: title in row 1, metadata in rows 2 to 4, row 5 blank, column headers in row 6,
        // stops from row 7.
        sheet.Cell("A1").Value = "Estimated Stops - ZIP / Route Planning";

        sheet.Range("A1:G1")
            .Merge()
            .Style.Font.SetBold()
            .Font.SetFontSize(16)
            .Fill.SetBackgroundColor(XLColor.FromHtml("#DCE6F1"));

        sheet.Cell("A2").Value = "ZIP selection";
        sheet.Cell("B2").Value = selectionName;

        sheet.Cell("A3").Value = "Generated";
        // Stored as a date value; the format on the next line controls how it shows.
        sheet.Cell("B3").Value = generatedAt.LocalDateTime;
        sheet.Cell("B3").Style.DateFormat.Format =
            "yyyy-mm-dd h:mm AM/PM";

        sheet.Cell("A4").Value = "Estimated stops";
        sheet.Cell("B4").Value = stops.Count;

        sheet.Cell("C4").Value = "Packages";
        // Total packages across all stops, shown beside the stop count.
        sheet.Cell("D4").Value = stops.Sum(stop => stop.PackageCount);

        string[] headers =
        [
            "ZIP code",
            "Recipient address",
            "Package count",
            "Commit dates",
            "Commit times",
            "Services",
            "Address status"
        ];

        for (int c = 0; c < headers.Length; c++)
        {
            sheet.Cell(6, c + 1).Value = headers[c];
        }

        for (int r = 0; r < stops.Count; r++)
        {
            EstimatedStop stop = stops[r];
            // Data starts below the header row, so the first stop (r = 0) lands on row 7.
            int row = r + 7;

            sheet.Cell(row, 1).SetValue(stop.ZipCode);
            sheet.Cell(row, 2).SetValue(stop.Address);
            sheet.Cell(row, 3).Value = stop.PackageCount;
            sheet.Cell(row, 4).SetValue(stop.CommitDates);
            sheet.Cell(row, 5).SetValue(stop.CommitTimes);
            sheet.Cell(row, 6).SetValue(stop.Services);
            sheet.Cell(row, 7).SetValue(stop.AddressStatus);
        }

        // The table spans the header row through the last stop; for example, 3 stops cover rows 6
        // to 9 and columns 1 to 7.
        sheet.Range(6, 1, stops.Count + 6, headers.Length)
            .CreateTable("EstimatedStops");

        // Freezing through row 6 keeps the title, the metadata and the column headers in view
        // while scrolling.
        sheet.SheetView.FreezeRows(6);

        sheet.Column(1).Width = 12;
        sheet.Column(2).Width = 42;
        sheet.Column(3).Width = 14;
        sheet.Column(4).Width = 24;
        sheet.Column(5).Width = 22;
        sheet.Column(6).Width = 30;
        sheet.Column(7).Width = 28;

        // Wrapping applies to the data cells in columns 2 to 7 only, leaving the ZIP column and
        // the header row unwrapped.
        sheet.Range(7, 2, stops.Count + 6, headers.Length)
            .Style.Alignment.WrapText = true;

        workbook.SaveAs(output);

        return output;
    }

    private static string SafeFileComponent(
        string value)
    {
        // Each character that is not a letter, digit, hyphen or underscore becomes an underscore,
        // then outer underscores are trimmed; "ZIP 606*" becomes "ZIP_606_" and then "ZIP_606".
        string safe = new string(
            value
                .Select(character =>
                    char.IsLetterOrDigit(character) ||
                    character is '-' or '_'
                        ? character
                        : '_')
                .ToArray())
            .Trim('_');

        if (safe.Length == 0)
        {
            safe = "ZIP_Group";
        }

        // The cut to 50 characters runs after the trim, so a cut result can still end in an
        // underscore.
        return safe.Length <= 50
            ? safe
            : safe[..50];
    }

    /// <summary>
    /// Tries the plain name first, then appends _2, _3 and so on; if "Report.xlsx" and
    /// "Report_2.xlsx" exist, the result is "Report_3.xlsx". The loop stops at the first path
    /// File.Exists reports as absent.
    /// </summary>
    public static string UniquePath(
        string directory,
        string baseName,
        string extension)
    {
        string candidate = Path.Combine(directory, baseName + extension);
        int suffix = 2;

        while (File.Exists(candidate))
        {
            candidate = Path.Combine(
                directory,
                $"{baseName}_{suffix}{extension}");

            suffix++;
        }

        return candidate;
    }

    private static void WriteSummary(
        IXLWorksheet sheet,
        AnalysisResult result,
        DateTimeOffset generatedAt)
    {
        sheet.Cell("A1").Value = "Express Volume Analyzer Summary";
        sheet.Range("A1:D1").Merge().Style.Font.SetBold().Font.SetFontSize(16)
            .Fill.SetBackgroundColor(XLColor.FromHtml("#DCE6F1"));
        // Starting at row 3 leaves row 2 blank under the title.
        int row = 3;
        // This pair lands on row 3, which is why the last line of this method formats cell B3 as a
        // date; moving this pair breaks that formatting.
        AddPair(sheet, ref row, "Generated", generatedAt.LocalDateTime);
        // The label is singular for one source report and plural for several.
        AddPair(
            sheet,
            ref row,
            result.Report.SourcePaths.Count == 1
                ? "Source filename"
                : "Source reports",
            result.Report.SourceDisplayName);
        AddPair(sheet, ref row, "Active ZIP-code count", result.Options.ZipCodes.Count);
        AddPair(sheet, ref row, "Active date filter", result.ActiveDateDisplay);
        AddPair(sheet, ref row, "Active time filters", result.ActiveTimesDisplay);
        AddPair(
            sheet, ref row, "Exclude delivered packages",
            result.Options.ExcludeDelivered ? "Yes" : "No");
        // A blank row separates the filter settings from the totals section.
        row++;

        Section(sheet, ref row, "Overall totals", "Metric", "Count");
        AddPair(sheet, ref row, "Source rows", result.SourceRows);
        AddPair(sheet, ref row, "ZIP-matching rows before other filters", result.ZipMatchingRows);
        AddPair(sheet, ref row, "Final matching packages", result.FinalMatchingPackages);
        AddPair(sheet, ref row, "Estimated unique stops", result.EstimatedUniqueStops);
        AddPair(sheet, ref row, "Duplicate rows removed", result.DuplicateRowsRemoved);
        AddPair(sheet, ref row, "Delivered rows excluded", result.DeliveredRowsExcluded);
        AddPair(sheet, ref row, "Invalid ZIP rows", result.InvalidZipRows);
        AddPair(sheet, ref row, "Missing tracking numbers", result.MissingTrackingNumbers);
        AddPair(sheet, ref row, "Missing addresses", result.MissingAddresses);
        row++;

        // Only the ZIP grouping gets the fourth, packages-per-stop column.
        WriteGroups(sheet, ref row, "Count by ZIP code", result.ByZip, true);
        WriteGroups(sheet, ref row, "Count by commit time", result.ByTime, false);
        WriteGroups(sheet, ref row, "Count by commit date", result.ByDate, false);
        WriteGroups(sheet, ref row, "Count by service description", result.ByService, false);

        // Each width is fitted over the rows written so far and clamped between 8 and the given
        // maximum.
        sheet.Column(1).AdjustToContents(1, row, 8, 38);
        sheet.Column(2).AdjustToContents(1, row, 8, 20);
        sheet.Column(3).AdjustToContents(1, row, 8, 24);
        sheet.Column(4).AdjustToContents(1, row, 8, 24);
        sheet.Column(1).Style.Alignment.WrapText = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Cell("B3").Style.DateFormat.Format = "yyyy-mm-dd h:mm AM/PM";
    }

    private static void WritePackages(IXLWorksheet sheet, AnalysisResult result)
    {
        // Headers are copied as-is into row 1, and each filtered row is written cell by cell by
        // column index, so the output keeps the source column order.
        for (int c = 0; c < result.Report.Headers.Length; c++)
        {
            sheet.Cell(1, c + 1).Value = result.Report.Headers[c];
        }

        for (int r = 0; r < result.FilteredRows.Count; r++)
        {
            ReportRow row = result.FilteredRows[r];

            for (int c = 0; c < result.Report.Headers.Length; c++)
            {
                sheet.Cell(r + 2, c + 1)
                    .SetValue(row.Get(c));
            }
        }

        // The table always gets at least one body row: 0 filtered rows give lastRow 2, and 5 rows
        // give lastRow 6.
        int lastRow = Math.Max(2, result.FilteredRows.Count + 1);

        IXLRange range = sheet.Range(
            1,
            1,
            lastRow,
            result.Report.Headers.Length);

        // With no matches, row 2 is filled with empty strings so the table's body row exists as
        // cells.
        if (result.FilteredRows.Count == 0)
        {
            for (int c = 1; c <= result.Report.Headers.Length; c++)
            {
                sheet.Cell(2, c).Value = string.Empty;
            }
        }

        range.CreateTable("FilteredPackages");
        sheet.SheetView.FreezeRows(1);
        sheet.Row(1).Style.Font.Bold = true;

        foreach (IXLColumn column in sheet.ColumnsUsed())
        {
            // Only rows up to 250 are measured, with widths clamped between 8 and 28.
            column.AdjustToContents(1, Math.Min(lastRow, 250), 8, 28);
        }

        // Column indexes are zero-based here, hence the +1. When an address column exists, its
        // fixed width and wrapping replace the auto-fit above.
        int? address = result.Report.Columns[LogicalColumn.RecipientAddress];

        if (address is not null)
        {
            sheet.Column(address.Value + 1).Width = 35;
            sheet.Column(address.Value + 1).Style.Alignment.WrapText = true;
        }
    }

    private static void AddPair(
        IXLWorksheet sheet,
        ref int row,
        string label,
        object? value)
    {
        sheet.Cell(row, 1).Value = label;
        // FromObject turns the boxed value (date, number or text) into the matching cell value
        // type.
        sheet.Cell(row, 2).Value = XLCellValue.FromObject(value);
        row++;
    }

    private static void Section(
        IXLWorksheet sheet,
        ref int row,
        string title,
        params string[] headers)
    {
        sheet.Cell(row, 1).Value = title;
        // The title is merged across at least two columns, even when fewer headers are given.
        sheet.Range(row, 1, row, Math.Max(2, headers.Length)).Merge()
            .Style.Font.SetBold().Fill.SetBackgroundColor(XLColor.FromHtml("#B4C6E7"));
        row++;

        for (int c = 0; c < headers.Length; c++)
        {
            sheet.Cell(row, c + 1).Value = headers[c];
        }

        // Only the columns that have a header get the header styling.
        sheet.Range(row, 1, row, headers.Length).Style.Font.SetBold()
            .Fill.SetBackgroundColor(XLColor.FromHtml("#D9E2F3"));
        row++;
    }

    private static void WriteGroups(
        IXLWorksheet sheet,
        ref int row,
        string title,
        IReadOnlyList<SummaryGroup> groups,
        bool ratio)
    {
        Section(
            sheet,
            ref row,
            title,
            ratio
                ? ["Value", "Package count", "Estimated unique stops", "Packages per estimated stop"]
                : ["Value", "Package count", "Estimated unique stops"]);

        foreach (SummaryGroup group in groups)
        {
            sheet.Cell(row, 1).Value = group.Label;
            sheet.Cell(row, 2).Value = group.PackageCount;
            sheet.Cell(row, 3).Value = group.EstimatedUniqueStops;

            if (ratio)
            {
                // A missing ratio is written as 0 and shown with two decimals, like the other
                // ratios.
                sheet.Cell(row, 4).Value = group.PackagesPerStop ?? 0;
                sheet.Cell(row, 4).Style.NumberFormat.Format = "0.00";
            }

            row++;
        }

        // A blank row after each group list keeps the next section apart.
        row++;
    }
}
