/*
 * Dialog for editing named ZIP groups, working on copies of the groups it receives. Choosing a
 * group fills the name box and ticks the matching ZipSelectionOption rows. Save checks the input,
 * adds a new group or replaces the selected one, then re-sorts the list by name. Done closes the
 * dialog with a true result, and the owner then reads Groups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ExpressVolumeAnalyzer.Core;

namespace ExpressVolumeAnalyzer.App;

public partial class ZipGroupDialog : Window
{
    private readonly ObservableCollection<ZipGroupDefinition> _groups;
    private readonly ObservableCollection<ZipSelectionOption> _zipOptions;

    /// <summary>
    /// Each read builds fresh copies, so the caller never shares objects or ZIP lists with the
    /// dialog.
    /// </summary>
    public IReadOnlyList<ZipGroupDefinition> Groups => _groups
        .Select(group => new ZipGroupDefinition
        {
            Name = group.Name,
            ZipCodes = group.ZipCodes.ToList()
        })
        .ToArray();

    public ZipGroupDialog(
        IEnumerable<string> availableZips,
        IEnumerable<ZipGroupDefinition> groups)
    {
        InitializeComponent();
        _groups = new ObservableCollection<ZipGroupDefinition>(groups.Select(group => new ZipGroupDefinition
        {
            Name = group.Name,
            ZipCodes = group.ZipCodes.ToList()
        }));
        // Only these ZIPs can be ticked. A group ZIP missing from this list is not shown and is
        // left out when that group is saved.
        _zipOptions = new ObservableCollection<ZipSelectionOption>(availableZips
            .Order(StringComparer.Ordinal)
            .Select(zip => new ZipSelectionOption(zip)));
        GroupList.ItemsSource = _groups;
        ZipOptionList.ItemsSource = _zipOptions;
        if (_groups.Count > 0)
        {
            // Selecting the first group raises SelectionChanged, which fills the editor.
            GroupList.SelectedIndex = 0;
        }
    }

    private void GroupList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The selection becomes null after New, Delete and the Clear inside Save, and the editor
        // is then left as it is.
        if (GroupList.SelectedItem is not ZipGroupDefinition group)
        {
            return;
        }

        NameBox.Text = group.Name;
        foreach (var option in _zipOptions)
        {
            option.IsSelected = group.ZipCodes.Contains(option.ZipCode, StringComparer.Ordinal);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, the next Save adds a group instead of replacing one.
        GroupList.SelectedItem = null;
        NameBox.Clear();
        foreach (var option in _zipOptions)
        {
            option.IsSelected = false;
        }
        NameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var selectedZips = _zipOptions
            .Where(option => option.IsSelected)
            .Select(option => option.ZipCode)
            .ToList();
        if (name.Length == 0)
        {
            Warn("Enter a group name.");
            return;
        }
        if (selectedZips.Count == 0)
        {
            Warn("Select at least one ZIP code.");
            return;
        }

        // Comparing against the selected group excludes it from the duplicate check. Renaming
        // "North" to "north" passes, while a new group called "NORTH" is rejected when "North"
        // exists.
        var selected = GroupList.SelectedItem as ZipGroupDefinition;
        if (_groups.Any(group => group != selected &&
            group.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            Warn("A ZIP group with that name already exists.");
            return;
        }

        var saved = new ZipGroupDefinition { Name = name, ZipCodes = selectedZips };
        if (selected is null)
        {
            _groups.Add(saved);
        }
        else
        {
            // The edited group is replaced by a new object rather than changed in place.
            _groups[_groups.IndexOf(selected)] = saved;
        }
        // The list is sorted by name ignoring case. Clear empties the selection, so saved is
        // reselected afterwards, which refills the editor.
        var ordered = _groups.OrderBy(group => group.Name, StringComparer.OrdinalIgnoreCase).ToArray();
        _groups.Clear();
        foreach (var group in ordered)
        {
            _groups.Add(group);
        }
        GroupList.SelectedItem = saved;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (GroupList.SelectedItem is not ZipGroupDefinition group)
        {
            return;
        }
        _groups.Remove(group);
        // Reuses New_Click to reset the editor after removal.
        New_Click(sender, e);
    }

    /// <summary>
    /// Setting DialogResult closes the dialog; this is the only path that returns true.
    /// </summary>
    private void Done_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Warn(string message)
        => MessageBox.Show(this, message, "ZIP group", MessageBoxButton.OK, MessageBoxImage.Warning);
}

/// <summary>
/// One checklist row. PropertyChanged is raised only on a real change, so bound checkboxes follow
/// selection changes made in code.
/// </summary>
public sealed class ZipSelectionOption : INotifyPropertyChanged
{
    private bool _isSelected;

    public ZipSelectionOption(string zipCode)
    {
        ZipCode = zipCode;
    }

    public string ZipCode { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies "IsSelected" when called from that setter.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
