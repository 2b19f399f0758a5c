/*
 * Code-behind for the main window; each button, drag-and-drop and closing event hands its work to
 * the shared MainViewModel, which holds the state. Both the file dialog and a file drop load
 * reports through LoadPathsAsync. That method loads once without a column mapping and, if required
 * columns are missing, asks for a mapping in ColumnMappingDialog and loads again with it. The
 * async handlers catch their own exceptions and show them in a message box. ReportFileSelection
 * keeps only .csv paths before handing them to ReportBatchAggregator.NormalizePaths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // The saved size is raised to at least the window's minimums. The position is applied only
        // when both saved coordinates exist, and setting Manual makes WPF use Left and Top instead
        // of choosing a startup position.
        var (width, height, left, top) = viewModel.WindowSettings();
        Width = Math.Max(MinWidth, width);
        Height = Math.Max(MinHeight, height);
        if (left is not null && top is not null)
        {
            Left = left.Value;
            Top = top.Value;
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
    }

    private async void ChooseReport_Click(object sender, RoutedEventArgs e)
    {
        // Multiselect lets several reports be loaded in one batch.
        var dialog = new OpenFileDialog
        {
            Filter = "DestPIPELINE reports (*.csv)|*.csv|All files (*.*)|*.*",
            InitialDirectory = _viewModel.InitialFolder,
            CheckFileExists = true,
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            await LoadPathsAsync(dialog.FileNames);
        }
    }

    private async Task LoadPathsAsync(IReadOnlyList<string> paths)
    {
        // Cancellation is swallowed silently; any other failure, from either load pass, is shown
        // to the user.
        try
        {
            // The first pass runs with a null mapping, and its diagnostics decide whether a second
            // pass is needed. For example, two missing required columns open the mapping dialog,
            // and cancelling that dialog skips the reload.
            var imported = await _viewModel.LoadReportsAsync(paths, null, default(CancellationToken));
            if (imported.Diagnostics.MissingRequired.Count > 0)
            {
                var dialog = new ColumnMappingDialog(imported) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    await _viewModel.LoadReportsAsync(paths, dialog.Mapping, default(CancellationToken));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Unable to process report", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // The cursor shows Copy only when at least one dropped path is a .csv report. Marking the
        // event handled keeps that effect.
        e.Effects = e.Data.GetData(DataFormats.FileDrop) is string[] paths &&
            ReportFileSelection.SupportedDroppedPaths(paths).Count > 0
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // A drop that carries no file list, such as dragged text, is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] items)
        {
            return;
        }

        var paths = ReportFileSelection.SupportedDroppedPaths(items);
        if (paths.Count > 0)
        {
            await LoadPathsAsync(paths);
        }
    }

    private void ClearReport_Click(object sender, RoutedEventArgs e) => _viewModel.ClearReport();

    private void AddZip_Click(object sender, RoutedEventArgs e)
    {
        // The raw text is passed on for the view model to parse, and the box is cleared whatever
        // was accepted.
        _viewModel.AddZipCodes(ZipInput.Text);
        ZipInput.Clear();
    }

    /// <summary>
    /// With nothing selected, the cast yields null and RemoveZip receives null.
    /// </summary>
    private void RemoveZip_Click(object sender, RoutedEventArgs e) => _viewModel.RemoveZip(ZipList.SelectedItem as string);

    private void RestoreZips_Click(object sender, RoutedEventArgs e) => _viewModel.RestoreDefaultZips();

    private void AllTimes_Click(object sender, RoutedEventArgs e) => _viewModel.SelectAllTimes(true);

    private void ClearTimes_Click(object sender, RoutedEventArgs e) => _viewModel.SelectAllTimes(false);

    private async void Reprocess_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.ReprocessAsync(false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Filtering failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.ExportAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ManageZipGroups_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets the current ZIP list and groups. Groups are saved only when the dialog
        // returns true, so closing it any other way discards the edits.
        var dialog = new ZipGroupDialog(_viewModel.ZipCodes, _viewModel.GetZipGroups()) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            _viewModel.SaveZipGroups(dialog.Groups);
        }
    }

    private async void ExportPlanningStops_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _viewModel.ExportPlanningStopsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Stop-list export failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Before any output exists, the directory name is null, Directory.Exists returns false and
        // nothing is opened.
        var folder = Path.GetDirectoryName(_viewModel.LastOutputPath);
        if (Directory.Exists(folder))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", folder!) { UseShellExecute = true });
        }
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Bounds are stored only in the Normal state, so the size of a maximized or minimized
        // window is never saved.
        if (WindowState == WindowState.Normal)
        {
            _viewModel.SaveWindow(Width, Height, Left, Top);
        }
    }
}

public static class ReportFileSelection
{
    /// <summary>
    /// Filtering runs before normalization. For example, ["a.CSV", "b.txt", ""] passes only "a.CSV"
    /// on, because the extension test ignores case.
    /// </summary>
    public static IReadOnlyList<string> SupportedDroppedPaths(IEnumerable<string> paths)
        => ReportBatchAggregator.NormalizePaths(paths.Where(IsSupportedReport));

    public static bool IsSupportedReport(string path)
        => !string.IsNullOrWhiteSpace(path) &&
           string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);
}
