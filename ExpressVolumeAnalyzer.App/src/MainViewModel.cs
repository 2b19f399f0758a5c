/*
 * Keeps the main window's filter state in step with the saved settings and runs load, process and
 * export jobs over the Core parser, analyzer and exporter. The constructor loads the settings
 * once, and each change that should persist writes the whole settings object back through the
 * store. A load parses on a worker thread, stores or reuses a header mapping, and calls
 * ReprocessAsync when no required column is missing. ReprocessAsync rebuilds Result and the commit
 * time options, which the two export methods then read. ZIP code and group edits rebuild the
 * planning choices that scope the stop export.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.App;

/// <summary>
/// Holds the main window's state and runs its jobs. It touches no WPF type, so the tests drive the
/// same file.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly ReportParser _parser;
    private readonly ReportAnalyzer _analyzer;
    private readonly WorkbookExporter _exporter;
    private readonly SettingsStore _store;
    private readonly PrivacyLog _log;
    /// <summary>
    /// The one settings instance, loaded in the constructor and changed in place. Each Save writes
    /// all of it, so a value set without saving is persisted by the next Save; for example,
    /// LastPlanningSelectionKey is written only through Exported.
    /// </summary>
    private readonly AppSettings _settings;

    public MainViewModel(ReportParser parser, ReportAnalyzer analyzer, WorkbookExporter exporter, SettingsStore store, PrivacyLog log)
    {
        _parser = parser;
        _analyzer = analyzer;
        _exporter = exporter;
        _store = store;
        _log = log;
        _settings = store.Load();
        // Sorted ordinally so the list matches what SetZipCodes produces. It must be filled before
        // RebuildPlanningChoices, which reads ZipCodes.
        ZipCodes = new(_settings.ZipCodes.Order(StringComparer.Ordinal));
        DateMode = _settings.DateSelectionMode;
        ExcludeDelivered = _settings.ExcludeDelivered;
        RebuildPlanningChoices();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ImportedReport? Report { get; private set => Set(ref field, value); }
    public AnalysisResult? Result { get; private set => Set(ref field, value); }
    public IReadOnlyList<DateFilterMode> DateModes { get; } = Enum.GetValues<DateFilterMode>();
    /// <summary>
    /// Setting the mode does not reprocess. It takes effect on the next ReprocessAsync, which also
    /// saves it.
    /// </summary>
    public DateFilterMode DateMode { get; set => Set(ref field, value); }
    /// <summary>
    /// Used only in SpecificDate mode; the choices are Result.AvailableDates.
    /// </summary>
    public DateOnly? SelectedDate { get; set => Set(ref field, value); }
    public ObservableCollection<CommitTimeOption> TimeOptions { get; } = [];
    public bool ExcludeDelivered { get; set => Set(ref field, value); }
    public ObservableCollection<string> ZipCodes { get; }
    public IReadOnlyList<PlanningChoice> PlanningChoices { get; private set => Set(ref field, value); } = [];
    public PlanningChoice? SelectedPlanningChoice { get; set => Set(ref field, value); }
    public string? LastOutputPath { get; private set => Set(ref field, value); }
    /// <summary>
    /// Read straight from the settings, so it reflects the folder stored by the last load; no
    /// change event is raised for it.
    /// </summary>
    public string? InitialFolder => _settings.LastInputFolder;

    /// <summary>
    /// Left and Top are nullable, so a window with no saved position comes back as null rather than
    /// as a coordinate.
    /// </summary>
    public (double Width, double Height, double? Left, double? Top) WindowSettings() =>
        (_settings.WindowWidth, _settings.WindowHeight, _settings.WindowLeft, _settings.WindowTop);

    /// <summary>
    /// Writes the settings file at once on each call.
    /// </summary>
    public void SaveWindow(double width, double height, double left, double top)
    {
        _settings.WindowWidth = width;
        _settings.WindowHeight = height;
        _settings.WindowLeft = left;
        _settings.WindowTop = top;
        _store.Save(_settings);
    }

    /// <summary>
    /// A given mapping is remembered for the report's header row; a load without one falls back to
    /// the remembered mapping when a required column is missing. The report is processed only when
    /// both required columns are mapped.
    /// </summary>
    public async Task<ImportedReport> LoadReportsAsync(IReadOnlyList<string> paths, IReadOnlyDictionary<LogicalColumn, string>? mapping, CancellationToken cancellationToken)
    {
        try
        {
            // The token only cancels the task before it starts, because Parse does not receive it.
            var report = await Task.Run(() => Parse(paths, mapping), cancellationToken);
            // The header cells joined with tabs form the key, so only the same header text in the
            // same order finds a saved mapping.
            string headerKey = string.Join("\t", report.Headers);
            // An explicit mapping is stored even if it still leaves a column missing. The saved
            // mapping is retried only when the first parse lacked a required column, and the
            // retried report is kept whatever its diagnostics.
            if (mapping is not null)
                _settings.HeaderMappings[headerKey] = new(mapping);
            else if (report.Diagnostics.MissingRequired.Count > 0 && _settings.HeaderMappings.TryGetValue(headerKey, out var saved))
                report = await Task.Run(() => Parse(paths, saved), cancellationToken);

            // State changes only after parsing succeeded, so a failed load keeps the previous
            // report. Result and the times are cleared so that a report which is not processed
            // shows no stale results.
            Report = report;
            Result = null;
            TimeOptions.Clear();
            _settings.LastInputFolder = Path.GetDirectoryName(report.SourcePath);
            _store.Save(_settings);
            _log.Info("load", report.SourcePath, new Dictionary<string, object>
            {
                ["files"] = report.SourcePaths.Count,
                ["rows"] = report.Rows.Count,
                ["missingRequired"] = report.Diagnostics.MissingRequired.Count
            });
            // With a required column missing, the report is kept but Result stays null until a
            // mapping is given.
            if (report.Diagnostics.MissingRequired.Count == 0)
                await ReprocessAsync(true);
            return report;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error("load", paths.FirstOrDefault() ?? string.Empty, ex);
            throw;
        }
    }

    /// <summary>
    /// Every file is parsed with the same mapping before the results are combined. Combine throws
    /// ReportFormatException when the layouts differ.
    /// </summary>
    private ImportedReport Parse(IReadOnlyList<string> paths, IReadOnlyDictionary<LogicalColumn, string>? mapping) =>
        ReportBatchAggregator.Combine(paths.Select(path => _parser.Parse(path, mapping)).ToArray());

    public void ClearReport()
    {
        Report = null;
        Result = null;
        TimeOptions.Clear();
    }

    /// <summary>
    /// Codes may be separated by commas, semicolons or white space; invalid and already listed
    /// codes are skipped.
    /// </summary>
    public void AddZipCodes(string text)
    {
        // NormalizeZip yields null for an invalid code, and OfType drops it. Except removes codes
        // already listed and repeats within the text. For example, "20001-1234 abc" adds "20001"
        // and drops "abc".
        var added = text.Split([',', ';', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(ReportAnalyzer.NormalizeZip).OfType<string>().Except(ZipCodes).ToArray();
        // Nothing is saved or rebuilt when no new code is found.
        if (added.Length > 0) SetZipCodes([.. ZipCodes, .. added]);
    }

    public void RemoveZip(string? zip)
    {
        // A null or unlisted code changes nothing and saves nothing.
        if (zip is not null && ZipCodes.Contains(zip)) SetZipCodes(ZipCodes.Where(code => code != zip).ToArray());
    }

    public void RestoreDefaultZips() => SetZipCodes(DefaultConfiguration.ZipCodes);

    private void SetZipCodes(IEnumerable<string> zips)
    {
        // Distinct and ordinal order keep the settings list and the bound collection identical.
        // The collection is refilled in place because the property has no setter.
        _settings.ZipCodes = zips.Distinct().Order(StringComparer.Ordinal).ToList();
        ZipCodes.Clear();
        foreach (string zip in _settings.ZipCodes) ZipCodes.Add(zip);
        _store.Save(_settings);
        RebuildPlanningChoices();
    }

    /// <summary>
    /// Only flips the check boxes; nothing is analysed until ReprocessAsync.
    /// </summary>
    public void SelectAllTimes(bool selected)
    {
        foreach (var option in TimeOptions) option.IsSelected = selected;
    }

    /// <summary>
    /// With useSavedSelection the saved commit times are used, as right after a load; otherwise the
    /// checked options. Every time is asked for (null) when none is left unchecked, so times that
    /// appear with another date are not dropped.
    /// </summary>
    public async Task ReprocessAsync(bool useSavedSelection)
    {
        // The pattern copies Report into a local, so a change to Report during the await does not
        // alter this analysis.
        if (Report is not { } report) throw new InvalidOperationException("Load a report before processing.");
        // Null asks for every time. Without a saved selection, or with every option checked
        // (including when there are no options), keys is null. Otherwise keys holds the checked
        // keys and may be empty, which selects no time.
        HashSet<string>? keys = useSavedSelection
            ? _settings.HasSavedTimeSelection ? _settings.SelectedTimeKeys.ToHashSet(StringComparer.Ordinal) : null
            : TimeOptions.All(option => option.IsSelected) ? null : TimeOptions.Where(option => option.IsSelected).Select(option => option.Key).ToHashSet(StringComparer.Ordinal);
        FilterOptions options = new()
        {
            DateMode = DateMode,
            SelectedDate = DateMode == DateFilterMode.SpecificDate ? SelectedDate : null,
            SelectedTimeKeys = keys,
            ExcludeDelivered = ExcludeDelivered,
            ZipCodes = ZipCodes.ToHashSet(StringComparer.Ordinal)
        };
        // Runs on the thread pool with no cancellation.
        var result = await Task.Run(() => _analyzer.Analyze(report, options));

        Result = result;
        // The analyzer may answer with another date than the one asked, such as the most common
        // date when the asked one is absent. A null answer keeps the current choice.
        SelectedDate = result.EffectiveSelectedDate ?? SelectedDate;
        // The analyzer selects every time when none of the asked ones is left after the date
        // filter, so the options show that too.
        bool all = keys is null || keys.Count > 0 && !result.AvailableTimes.Any(time => keys.Contains(time.Key));
        TimeOptions.Clear();
        foreach (var time in result.AvailableTimes)
            TimeOptions.Add(new CommitTimeOption(time) { IsSelected = all || keys!.Contains(time.Key) });

        _settings.DateSelectionMode = DateMode;
        // A selection with every option checked is saved as having no selection, so a later report
        // with other times starts with all of them checked.
        _settings.HasSavedTimeSelection = TimeOptions.Any(option => !option.IsSelected);
        _settings.SelectedTimeKeys = TimeOptions.Where(option => option.IsSelected).Select(option => option.Key).ToList();
        _settings.ExcludeDelivered = ExcludeDelivered;
        _store.Save(_settings);
    }

    public async Task ExportAsync()
    {
        if (Result is not { } result) throw new InvalidOperationException("Process a report before exporting.");
        try
        {
            // The exporter picks the file path; the export tests show it beside the report, named
            // by date, with a numeric suffix when the name is taken.
            string path = await Task.Run(() => _exporter.Export(result, DateTimeOffset.Now));
            Exported(path);
            _log.Info("export-summary", path, new Dictionary<string, object>
            {
                ["packages"] = result.FinalMatchingPackages,
                ["stops"] = result.EstimatedUniqueStops
            });
        }
        catch (Exception ex)
        {
            // There is no token here, so every failure, including cancellation, is logged and
            // rethrown.
            _log.Error("export-summary", result.Report.SourcePath, ex);
            throw;
        }
    }

    /// <summary>
    /// Returns the settings' own list, not a copy.
    /// </summary>
    public IReadOnlyList<ZipGroupDefinition> GetZipGroups() => _settings.ZipGroups;

    public void SaveZipGroups(IReadOnlyList<ZipGroupDefinition> groups)
    {
        // Copies the groups into a new list before saving.
        _settings.ZipGroups = [.. groups];
        _store.Save(_settings);
        RebuildPlanningChoices();
    }

    /// <summary>
    /// Exports the stops of the chosen view: every ZIP code, one ZIP code, or one ZIP group.
    /// </summary>
    public async Task ExportPlanningStopsAsync()
    {
        if (Result is not { } result) throw new InvalidOperationException("Process a report before exporting.");
        if (SelectedPlanningChoice is not { } choice) throw new InvalidOperationException("Choose a ZIP view to export.");
        try
        {
            // A null ZipCodes keeps every stop. An empty result makes ExportStops throw
            // InvalidOperationException, which is logged and rethrown below.
            var stops = result.EstimatedStopDetails.Where(stop => choice.ZipCodes is null || choice.ZipCodes.Contains(stop.ZipCode)).ToArray();
            string path = await Task.Run(() => _exporter.ExportStops(result, stops, choice.Name, DateTimeOffset.Now));
            // Set before Exported so that its Save persists the choice. A failed export leaves the
            // saved choice unchanged.
            _settings.LastPlanningSelectionKey = choice.Key;
            Exported(path);
            _log.Info("export-stops", path, new Dictionary<string, object>
            {
                ["stops"] = stops.Length,
                ["packages"] = stops.Sum(stop => stop.PackageCount)
            });
        }
        catch (Exception ex)
        {
            _log.Error("export-stops", result.Report.SourcePath, ex);
            throw;
        }
    }

    private void Exported(string path)
    {
        LastOutputPath = path;
        _settings.LastOutputFolder = Path.GetDirectoryName(path);
        _store.Save(_settings);
    }

    /// <summary>
    /// The saved choice is selected again when it still exists; otherwise all ZIP codes.
    /// </summary>
    private void RebuildPlanningChoices()
    {
        // "ALL" comes first, then each ZIP code, then each group. The "ZIP:" and "GROUP:" prefixes
        // keep a ZIP code and a group with the same text apart.
        PlanningChoices =
        [
            new PlanningChoice("ALL", "All ZIP codes", null),
            .. ZipCodes.Select(zip => new PlanningChoice("ZIP:" + zip, "ZIP " + zip, [zip])),
            .. _settings.ZipGroups.Select(group => new PlanningChoice("GROUP:" + group.Name, group.Name, group.ZipCodes))
        ];
        // Index 0 is always "ALL", so the fallback always finds a choice. For example, a saved
        // "GROUP:Downtown" is selected again after a restart, but "ALL" is selected once that
        // group is removed.
        SelectedPlanningChoice = PlanningChoices.FirstOrDefault(choice => choice.Key == _settings.LastPlanningSelectionKey) ?? PlanningChoices[0];
    }

    private void Set<T>(ref T storage, T value, [CallerMemberName] string? name = null)
    {
        // Raises PropertyChanged only on a real change, as ZipSelectionOption does.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return;
        storage = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// A ZIP view for the planning stop list; null ZipCodes stands for every ZIP code.
/// </summary>
public sealed record PlanningChoice(string Key, string Name, IReadOnlyCollection<string>? ZipCodes);

/// <summary>
/// Wraps one TimeOption for a check box. Key, Display and Count forward to it, and IsSelected is
/// the only state that changes, raising PropertyChanged only on a real change.
/// </summary>
public sealed class CommitTimeOption(TimeOption time) : INotifyPropertyChanged
{
    public string Key => time.Key;
    public string Display => time.Display;
    public int Count => time.Count;

    public bool IsSelected
    {
        get;
        set
        {
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
