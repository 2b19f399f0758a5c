using System.Text;

namespace ExpressVolumeAnalyzer.Tests;

/// <summary>
/// A temp folder of the test's own, where it writes small reports in the program's input format:
/// UTF-16 LE with a byte-order mark, tab-delimited.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public const string Header = "Track #\tRecipient Postal\tCommit Date\tCommit Time\tRecipient Address\tCritical Package Status\tService";

    public string Path { get; } = Directory.CreateTempSubdirectory("eva-").FullName;

    public string Report(string name, params string[] lines)
    {
        string path = System.IO.Path.Combine(Path, name);
        File.WriteAllText(path, string.Join("\r\n", lines), new UnicodeEncoding(bigEndian: false, byteOrderMark: true));
        return path;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
