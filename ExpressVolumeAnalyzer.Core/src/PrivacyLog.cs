/*
 * Appends sanitized, single-line log entries to a daily file, by default in a Logs folder under
 * the app data directory. Info and Error both go through Write, which prunes old files under a
 * lock and then appends one line. Every value passes through Sanitize, which masks drive-letter
 * paths and runs of nine or more digits and truncates to 300 characters. For exceptions, only the
 * type name is written, never the message.
 */
using System.Text.RegularExpressions;

namespace ExpressVolumeAnalyzer.Core;

public sealed partial class PrivacyLog
{
    /// <summary>
    /// Serializes pruning and appending for callers that share this instance.
    /// </summary>
    private readonly object _gate = new();
    public string LogDirectory { get; }

    public PrivacyLog(string? logDirectory = null) => LogDirectory = logDirectory ?? Path.Combine(SettingsStore.AppDataDirectory, "Logs");

    public void Info(string operation, string sourceFileName, IReadOnlyDictionary<string, object>? counts = null) =>
        Write("INFO", operation, sourceFileName, counts, null);

    public void Error(string operation, string sourceFileName, Exception exception) =>
        Write("ERROR", operation, sourceFileName, null, exception);

    private void Write(string level, string operation, string sourceFileName, IReadOnlyDictionary<string, object>? counts, Exception? exception)
    {
        Directory.CreateDirectory(LogDirectory);
        lock (_gate)
        {
            Prune();
            string path = Path.Combine(LogDirectory, $"ExpressVolumeAnalyzer-{DateTime.Today:yyyyMMdd}.log");
            // Keeps only the file name and drops any directory part of the source path.
            string safeName = Path.GetFileName(sourceFileName);
            string countsSegment = counts is null ? "" : " " + string.Join(" ", counts.Select(kv => SafeToken(kv.Key) + "=" + SafeToken(kv.Value?.ToString() ?? "null")));
            string exceptionSegment = exception is null ? "" : $" exception={exception.GetType().Name} message=Operation-failed";
            File.AppendAllText(path, $"{DateTimeOffset.Now:O} {level} operation={SafeToken(operation)} file={SafeToken(safeName)}{countsSegment}{exceptionSegment}{Environment.NewLine}");
        }
    }

    public static string Sanitize(string value)
    {
        string sanitized = WindowsPathRegex().Replace(value, "[path]");
        sanitized = LongNumberRegex().Replace(sanitized, "[number]");
        return sanitized.Length > 300 ? sanitized[..300] : sanitized;
    }

    /// <summary>
    /// Line breaks are flattened and '=' is replaced so that a value cannot break the key=value
    /// layout of the line.
    /// </summary>
    private static string SafeToken(string value) => Sanitize(value).Replace('\r', ' ').Replace('\n', ' ').Replace('=', '-');

    private void Prune()
    {
        // Keeps the seven most recently written .log files, rotated ones included, and deletes the
        // rest.
        foreach (FileInfo stale in new DirectoryInfo(LogDirectory).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).Skip(7))
            stale.Delete();
        string current = Path.Combine(LogDirectory, $"ExpressVolumeAnalyzer-{DateTime.Today:yyyyMMdd}.log");
        // When today's file grows past 2,000,000 bytes, it is renamed with an HHmmss suffix before
        // ".log", so the next append starts a fresh file under today's name.
        if (File.Exists(current) && new FileInfo(current).Length > 2_000_000)
            File.Move(current, Path.ChangeExtension(current, $"{DateTime.Now:HHmmss}.log"), true);
    }

    [GeneratedRegex(@"[A-Za-z]:\\[^\r\n]+", RegexOptions.Compiled)] private static partial Regex WindowsPathRegex();
    [GeneratedRegex(@"\b\d{9,}\b", RegexOptions.Compiled)] private static partial Regex LongNumberRegex();
}
