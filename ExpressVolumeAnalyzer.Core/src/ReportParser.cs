/*
 * Reads a tab-delimited, UTF-16 little-endian report into an ImportedReport. Parse checks the
 * byte-order mark, reads the header and data rows with CsvHelper, maps logical columns through
 * RecognizeHeaders, and records diagnostics about kept rows and unmatched columns. Format problems
 * surface as ReportFormatException, and CsvHelper and decoding errors are wrapped into it, so
 * callers catch one type for bad content. A missing file and other I/O errors propagate as their
 * own exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace ExpressVolumeAnalyzer.Core;

public sealed class ReportFormatException(string message) : Exception(message);

public sealed class ReportParser
{
    /// <summary>
    /// These are the header names tried, in order, for each logical column when no override is
    /// given, and an earlier alias takes priority over a later one.
    /// </summary>
    private static readonly IReadOnlyDictionary<LogicalColumn, string[]> Aliases = new Dictionary<LogicalColumn, string[]>
    {
        [LogicalColumn.TrackingNumber] = ["Track #", "Tracking #", "Tracking Number"],
        [LogicalColumn.RecipientPostal] = ["Recipient Postal", "Recipient ZIP", "Recipient Zip Code", "Postal Code"],
        [LogicalColumn.CommitDate] = ["Commit Date", "Commit Dt"],
        [LogicalColumn.CommitTime] = ["Commit Time", "Commit Tm"],
        [LogicalColumn.RecipientAddress] = ["Recipient_Address", "Recipient Address", "Delivery Address"],
        [LogicalColumn.Status] = ["Critical Package Status", "Status"],
        [LogicalColumn.Description] = ["Description", "Service Description", "Service"]
    };

    public ImportedReport Parse(string path, IReadOnlyDictionary<LogicalColumn, string>? headerOverrides = null)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The selected report no longer exists.", path);
        using FileStream bomProbe = File.OpenRead(path);
        Span<byte> bom = stackalloc byte[2];
        // A file shorter than two bytes, or one lacking the FF FE mark, is rejected before any
        // parsing.
        if (bomProbe.Read(bom) != 2 || bom[0] != 0xFF || bom[1] != 0xFE)
            throw new ReportFormatException("The report must be UTF-16 little-endian with a byte-order mark.");
        // Rewinding lets the StreamReader see the mark itself and skip it, instead of starting
        // past it with detection disabled.
        bomProbe.Position = 0;

        CsvConfiguration configuration = new(CultureInfo.InvariantCulture)
        {
            Delimiter = "\t",
            HasHeaderRecord = true,
            IgnoreBlankLines = true,
            DetectDelimiter = false,
            BadDataFound = args => throw new ReportFormatException($"Malformed quoted data near logical row {args.Context?.Parser?.Row ?? 0}."),
            MissingFieldFound = null,
            TrimOptions = TrimOptions.None,
        };

        using StreamReader streamReader = new(bomProbe, new UnicodeEncoding(bigEndian: false, byteOrderMark: true), detectEncodingFromByteOrderMarks: true);
        using CsvReader csv = new(streamReader, configuration);
        try
        {
            if (!csv.Read() || !csv.ReadHeader() || csv.HeaderRecord is null)
                throw new ReportFormatException("The report does not contain a header row.");

            // A leftover U+FEFF is removed from the first header in case the mark reaches the
            // text, so alias matching on the first column still works.
            string[] headers = csv.HeaderRecord.Select((h, i) => i == 0 ? h.TrimStart('\uFEFF') : h).ToArray();
            // A single header cell usually means the file was not split on tabs, so fewer than two
            // cells counts as a format error.
            if (headers.Length < 2 || headers.All(string.IsNullOrWhiteSpace))
                throw new ReportFormatException("The report header is empty or not tab-delimited.");

            List<ReportRow> rows = [];
            int emptyLinesSkipped = 0;
            while (csv.Read())
            {
                string[] record = csv.Parser.Record ?? [];
                // Records whose every field is blank or whitespace, such as a line of only tabs,
                // are counted here rather than kept.
                if (record.All(string.IsNullOrWhiteSpace))
                {
                    emptyLinesSkipped++;
                    continue;
                }

                // Each row is sized to the header, so a short record leaves trailing nulls and a
                // long one is cut: 5 fields under 4 headers keep the first 4.
                string[] normalized = new string[headers.Length];
                Array.Copy(record, normalized, Math.Min(record.Length, normalized.Length));
                // The parser's row number and the path are stored so that a row can still be
                // traced to its file and line after reports are combined.
                rows.Add(new ReportRow(csv.Parser.Row, normalized) { SourcePath = path });
            }

            var columns = RecognizeHeaders(headers, headerOverrides);
            // Only tracking number and recipient postal are required, and every other unmapped
            // LogicalColumn goes into the optional list.
            var missingRequired = (new[] { LogicalColumn.TrackingNumber, LogicalColumn.RecipientPostal })
                .Where(column => !columns.Has(column)).ToArray();
            var missingOptional = Enum.GetValues<LogicalColumn>()
                .Except([LogicalColumn.TrackingNumber, LogicalColumn.RecipientPostal])
                .Where(column => !columns.Has(column)).ToArray();
            ImportDiagnostics diagnostics = new(
                EncodingName: "UTF-16 LE",
                Delimiter: "Tab",
                HeaderCount: headers.Length,
                HonestDataRows: rows.Count,
                EmptyLinesSkipped: emptyLinesSkipped,
                MissingRequired: missingRequired,
                MissingOptional: missingOptional);
            return new ImportedReport(path, headers, rows, columns, diagnostics);
        }
        catch (ReportFormatException)
        {
            throw;
        }
        catch (Exception ex) when (ex is CsvHelperException or DecoderFallbackException)
        {
            throw new ReportFormatException("The report could not be parsed: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps each LogicalColumn to a header index and returns only the columns that were found. An
    /// override fully replaces the alias search for its column, so if the override names no
    /// existing header, the column stays unmapped even when an alias would match. Override names
    /// are compared with the raw header and alias names with the trimmed header, both ignoring
    /// case. For example, with headers ["Status", "Critical Package Status"], Status maps to index
    /// 1 because that alias is listed first.
    /// </summary>
    public static ColumnMap RecognizeHeaders(string[] headers, IReadOnlyDictionary<LogicalColumn, string>? overrides = null)
    {
        Dictionary<LogicalColumn, int> found = [];
        foreach (LogicalColumn column in Enum.GetValues<LogicalColumn>())
        {
            if (overrides is not null && overrides.TryGetValue(column, out string? overrideHeader))
            {
                int overrideIndex = Array.FindIndex(headers, h => string.Equals(h, overrideHeader, StringComparison.OrdinalIgnoreCase));
                if (overrideIndex >= 0) found[column] = overrideIndex;
                continue;
            }
            foreach (string alias in Aliases[column])
            {
                int index = Array.FindIndex(headers, h => string.Equals(h.Trim(), alias, StringComparison.OrdinalIgnoreCase));
                if (index >= 0) { found[column] = index; break; }
            }
        }
        return new ColumnMap(found);
    }
}
