/*
 * Persists user preferences as indented JSON in settings.json. AppSettings holds the values with
 * their defaults, and SettingsStore reads and writes the file. Load cleans what it reads: ZIP
 * codes and ZIP groups are normalized, de-duplicated and sorted, and an absent or unreadable file
 * yields defaults. Save writes settings exactly as given, so cleanup takes effect on the next
 * Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ExpressVolumeAnalyzer.Core;

public sealed class ZipGroupDefinition
{
    public string Name { get; set; } = string.Empty;
    public List<string> ZipCodes { get; set; } = [];
}

public sealed class AppSettings
{
    /// <summary>
    /// The list starts as a copy of the default ZIP list, so changing it does not alter
    /// DefaultConfiguration.
    /// </summary>
    public List<string> ZipCodes { get; set; } = [.. DefaultConfiguration.ZipCodes];
    public List<string> SelectedTimeKeys { get; set; } = [];
    public bool HasSavedTimeSelection { get; set; }
    public DateFilterMode DateSelectionMode { get; set; }
    public bool ExcludeDelivered { get; set; } = true;
    public string? LastInputFolder { get; set; }
    public string? LastOutputFolder { get; set; }
    public double WindowWidth { get; set; } = 1180;
    public double WindowHeight { get; set; } = 780;
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public string? LastPlanningSelectionKey { get; set; }
    public Dictionary<string, Dictionary<LogicalColumn, string>> HeaderMappings { get; set; } = [];
    public List<ZipGroupDefinition> ZipGroups { get; set; } = [];
}

public sealed class SettingsStore(string? appDataDirectory = null)
{
    /// <summary>
    /// A directory passed to the constructor replaces the per-user local application data folder as
    /// the settings location.
    /// </summary>
    private readonly string _appDataDirectory = appDataDirectory ?? AppDataDirectory;
    public static string AppDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ExampleVendor", "ExpressVolumeAnalyzer");

    public string SettingsPath => Path.Combine(_appDataDirectory, "settings.json");

    public AppSettings Load()
    {
        try
        {
            // A missing file, malformed JSON or an IOException gives fresh defaults, while other
            // exceptions, such as denied access, still propagate.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            AppSettings settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions()) ?? new AppSettings();
            // ZIPs that NormalizeZip rejects are dropped, and if none survive, the default list is
            // restored rather than leaving the list empty.
            settings.ZipCodes = settings.ZipCodes.Select(ReportAnalyzer.NormalizeZip).Where(z => z is not null).Cast<string>().Distinct().Order().ToList();
            if (settings.ZipCodes.Count == 0) settings.ZipCodes = [.. DefaultConfiguration.ZipCodes];
            settings.ZipGroups = NormalizeGroups(settings.ZipGroups);
            return settings;
        }
        catch (JsonException) { return new AppSettings(); }
        catch (IOException) { return new AppSettings(); }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(_appDataDirectory);
        string target = SettingsPath;
        string temporary = target + ".tmp";
        // Writing to a .tmp file and then moving it over the target means settings.json is
        // replaced in one step, so a failed write leaves the previous file in place.
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions()));
        File.Move(temporary, target, overwrite: true);
    }

    private static JsonSerializerOptions JsonOptions() => new() { WriteIndented = true };

    /// <summary>
    /// Names are trimmed and cut to 80 characters. A group whose ZIPs all fail normalization is
    /// dropped, but its name stays claimed, so a later group with the same name is skipped as well.
    /// A null group list yields an empty result, and the groups that remain are sorted by name,
    /// ignoring case.
    /// </summary>
    private static List<ZipGroupDefinition> NormalizeGroups(IEnumerable<ZipGroupDefinition> groups)
    {
        List<ZipGroupDefinition> normalized = [];
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups ?? [])
        {
            string name = (group.Name ?? string.Empty).Trim();
            if (name.Length > 80) name = name[..80];
            // Names are compared case-insensitively and the first occurrence wins, checked after
            // truncation, so no two kept groups share a name.
            if (name.Length == 0 || !names.Add(name)) continue;
            List<string> zips = (group.ZipCodes ?? []).Select(ReportAnalyzer.NormalizeZip).Where(zip => zip is not null).Cast<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            if (zips.Count > 0) normalized.Add(new ZipGroupDefinition { Name = name, ZipCodes = zips });
        }
        return normalized.OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }
}
