/*
 * A modal window that lets the user choose which report headers hold the tracking number and the
 * recipient postal code, preselecting any columns the report has already resolved.
 */
using System.Collections.Generic;
using System.Windows;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.App;

public partial class ColumnMappingDialog : Window
{
    public string[] Headers { get; }
    public Dictionary<LogicalColumn, string> Mapping { get; } = new();

    public ColumnMappingDialog(ImportedReport report)
    {
        InitializeComponent();
        Headers = report.Headers;
        DataContext = this;
        // Each column entry is read as an index into Headers, so an entry that is not an int
        // leaves its combo unselected.
        TrackingCombo.SelectedItem = report.Columns[LogicalColumn.TrackingNumber] is int tracking ? report.Headers[tracking] : null;
        PostalCombo.SelectedItem = report.Columns[LogicalColumn.RecipientPostal] is int postal ? report.Headers[postal] : null;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Both header strings must be chosen before Mapping is filled and the dialog closes with a
        // true result.
        if (TrackingCombo.SelectedItem is not string tracking || PostalCombo.SelectedItem is not string postal)
        {
            MessageBox.Show(this, "Select both required columns.", "Mapping required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Mapping[LogicalColumn.TrackingNumber] = tracking;
        Mapping[LogicalColumn.RecipientPostal] = postal;
        DialogResult = true;
    }
}
