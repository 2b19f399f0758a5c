/*
 * Checks that SettingsStore gives the defaults for a missing, truncated or wholly invalid settings
 * file, and normalises ZIP codes and groups on load. It also checks that PrivacyLog writes only
 * file names, counts and exception type names.
 */
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.Tests;

public sealed class SettingsAndLogTests
{
    [Fact]
    public void A_missing_or_broken_settings_file_gives_the_defaults()
    {
        using var temp = new TempFolder();
        var store = new SettingsStore(temp.Path);
        Assert.Equal(DefaultConfiguration.ZipCodes, store.Load().ZipCodes);

        // Truncated JSON must load as defaults, not throw.
        File.WriteAllText(store.SettingsPath, "{ \"ZipCodes\": [");
        var broken = store.Load();
        Assert.Equal(DefaultConfiguration.ZipCodes, broken.ZipCodes);
        Assert.True(broken.ExcludeDelivered);
    }

    [Fact]
    public void Saved_zip_codes_and_groups_are_normalised_on_load()
    {
        using var temp = new TempFolder();
        var store = new SettingsStore(temp.Path);
        string longName = new('N', 80);
        // Trace: "10005-1234" becomes 10005, "bad" is dropped and the repeated 10004 is merged. "
        // South " is trimmed and loses "x", and "south" is then a duplicate ignoring case. "Empty"
        // has no valid code, and the blank name is dropped. The two long names become equal once
        // cut, so only the first remains.
        store.Save(new AppSettings
        {
            ZipCodes = ["10005-1234", "bad", "10004", "10004"],
            ZipGroups =
            [
                new() { Name = " South ", ZipCodes = ["10002", "10001", "x"] },
                new() { Name = "south", ZipCodes = ["10003"] },
                new() { Name = "Empty", ZipCodes = ["none"] },
                new() { Name = "", ZipCodes = ["10001"] },
                new() { Name = longName + "A", ZipCodes = ["10001"] },
                new() { Name = longName + "B", ZipCodes = ["10002"] }
            ]
        });

        var settings = store.Load();
        Assert.Equal(["10004", "10005"], settings.ZipCodes);
        // Names cut to 80 characters are checked for uniqueness after the cut.
        Assert.Equal([(longName, "10001"), ("South", "10001,10002")], settings.ZipGroups.Select(group => (group.Name, string.Join(",", group.ZipCodes))));

        // A list with no valid code falls back to the defaults.
        store.Save(new AppSettings { ZipCodes = ["bad"] });
        Assert.Equal(DefaultConfiguration.ZipCodes, store.Load().ZipCodes);
    }

    [Fact]
    public void Log_lines_hold_file_names_and_counts_only()
    {
        using var temp = new TempFolder();
        var log = new PrivacyLog(Path.Combine(temp.Path, "Logs"));
        // The directory part, including "private", must not reach the log.
        log.Info("load", Path.Combine(temp.Path, "private", "route.csv"), new Dictionary<string, object> { ["rows"] = 12 });
        // The exception message is withheld; only its type name is logged.
        log.Error("export", "route.csv", new IOException("1 Main St, tracking 123456789012"));

        string[] lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(log.LogDirectory)));
        Assert.Contains("INFO operation=load file=route.csv rows=12", lines[0]);
        Assert.DoesNotContain("private", lines[0]);
        Assert.Contains("ERROR operation=export file=route.csv exception=IOException", lines[1]);
        Assert.DoesNotContain("Main", lines[1]);
    }
}
