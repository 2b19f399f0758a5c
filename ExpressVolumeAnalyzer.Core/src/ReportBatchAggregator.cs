/*
 * Prepares and merges several imported reports into one. NormalizePaths turns user-chosen file
 * paths into a de-duplicated list of full paths. Combine joins the reports parsed from them after
 * checking that they share one header layout, concatenating their rows and merging their
 * diagnostics. The first report serves as the template for headers, column map, source path and
 * format details.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExpressVolumeAnalyzer.Core;

public static class ReportBatchAggregator
{
    public static IReadOnlyList<string> NormalizePaths(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> normalized = [];
        foreach (string path in paths)
        {
            // Null, empty and whitespace-only entries are skipped silently instead of failing in
            // GetFullPath.
            if (string.IsNullOrWhiteSpace(path))
                continue;
            // Duplicates are found by absolute path, ignoring case, so "a.tsv" and "./A.TSV" in
            // the same working directory give one entry, and first-seen order is kept.
            string full = Path.GetFullPath(path);
            if (seen.Add(full))
                normalized.Add(full);
        }
        return normalized;
    }

    public static ImportedReport Combine(IReadOnlyList<ImportedReport> reports)
    {
        ArgumentNullException.ThrowIfNull(reports);
        if (reports.Count == 0)
            throw new ArgumentException("Select at least one report file.", nameof(reports));

        var first = reports[0];
        foreach (var report in reports.Skip(1))
        {
            // Headers must match in count and order, ignoring case, and the first mismatching
            // report stops the merge.
            if (!first.Headers.SequenceEqual(report.Headers, StringComparer.OrdinalIgnoreCase))
                throw new ReportFormatException($"'{Path.GetFileName(report.SourcePath)}' has a different column schema and cannot be combined with '{Path.GetFileName(first.SourcePath)}'.");
        }

        var rows = reports.SelectMany(report => report.Rows).ToArray();
        var missingRequired = reports.SelectMany(report => report.Diagnostics.MissingRequired).Distinct().ToArray();
        var missingOptional = reports.SelectMany(report => report.Diagnostics.MissingOptional).Distinct().ToArray();
        // The row count is recomputed and skipped-line counts are summed, so reports of 3 and 5
        // rows give 8. Missing-column lists are unioned without repeats.
        var diagnostics = new ImportDiagnostics(
            first.Diagnostics.EncodingName,
            first.Diagnostics.Delimiter,
            first.Diagnostics.HeaderCount,
            rows.Length,
            reports.Sum(report => report.Diagnostics.EmptyLinesSkipped),
            missingRequired,
            missingOptional);

        // SourcePaths lists every input in order, while SourcePath stays the first report's.
        return new ImportedReport(first.SourcePath, first.Headers, rows, first.Columns, diagnostics)
        {
            SourcePaths = reports.Select(report => report.SourcePath).ToArray()
        };
    }
}
