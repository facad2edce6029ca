/*
 * Lets the user edit a multi-level sort order for an SfDataGrid and returns it in SortSpecs. The
 * constructor builds the column choices from the grid, then LoadCurrentSort fills the list from
 * the grid's current sort, or from GridSortHelper.GetDefaultSort when the grid has none. Each edit
 * handler copies the levels out with GetLevels, changes the copy, and passes it to RefreshList,
 * which renumbers the levels and replaces the whole ItemsSource. Ok_Click sets SortSpecs and a
 * true DialogResult, so callers read SortSpecs only after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.Grid;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views;

public partial class GridSortSettingWindow : Window
{
    private readonly string _gridName;
    private readonly SfDataGrid _grid;
    private readonly List<ColumnOption> _columnOptions;

    public List<GridSortHelper.SortSpec> SortSpecs { get; private set; }

    public GridSortSettingWindow(SfDataGrid grid, string gridName)
    {
        InitializeComponent();
        _grid = grid;
        _gridName = gridName;

        // Only sortable columns are offered; if no column allows sorting, the fallback below
        // offers every column instead.
        _columnOptions = grid.Columns
            .Where(c => c.AllowSorting)
            .Select(c => new ColumnOption { 列名 = c.MappingName, 显示名 = c.HeaderText })
            .ToList();
        if (_columnOptions.Count == 0)
            _columnOptions = grid.Columns.Select(c => new ColumnOption { 列名 = c.MappingName, 显示名 = c.HeaderText }).ToList();

        LoadCurrentSort();
    }

    private void LoadCurrentSort()
    {
        // ItemsSource is cleared first because WPF does not allow Items.Clear while an ItemsSource
        // is set.
        SortList.ItemsSource = null;
        SortList.Items.Clear();

        // Descending maps to 1 and every other direction maps to 0.
        var levels = _grid.SortColumnDescriptions.Select(d => new SortLevel
        {
            列 = d.ColumnName,
            方向 = d.SortDirection == ListSortDirection.Descending ? 1 : 0,
        }).ToList();

        if (levels.Count == 0)
        {
            foreach (var s in GridSortHelper.GetDefaultSort(_gridName))
                levels.Add(new SortLevel
                {
                    列 = s.Column,
                    方向 = s.Direction == ListSortDirection.Descending ? 1 : 0,
                });
        }

        // Every level shares the same _columnOptions list instance.
        foreach (var l in levels) l.列选项 = _columnOptions;
        RefreshList(levels);
    }

    private void RefreshList(List<SortLevel> levels)
    {
        // Numbers are rebuilt from 1 on each refresh, so removing the middle of three levels
        // leaves 1 and 2.
        for (int i = 0; i < levels.Count; i++) levels[i].序号 = i + 1;
        SortList.ItemsSource = new ObservableCollection<SortLevel>(levels);
        // Each refresh resets the selection to the first row, so the move handlers reselect
        // afterwards.
        if (levels.Count > 0) SortList.SelectedIndex = 0;
    }

    private void AddLevel_Click(object sender, RoutedEventArgs e)
    {
        var levels = GetLevels();
        levels.Add(new SortLevel
        {
            列选项 = _columnOptions,
            列 = _columnOptions.FirstOrDefault()?.列名 ?? string.Empty,
        });
        RefreshList(levels);
    }

    private void RemoveLevel_Click(object sender, RoutedEventArgs e)
    {
        var levels = GetLevels();
        int idx = SortList.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, which this check skips.
        if (idx >= 0 && idx < levels.Count)
        {
            levels.RemoveAt(idx);
            RefreshList(levels);
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        int idx = SortList.SelectedIndex;
        var levels = GetLevels();
        // The top row cannot move up; for example, index 2 swaps with index 1 and then index 1 is
        // selected.
        if (idx > 0 && idx < levels.Count)
        {
            (levels[idx - 1], levels[idx]) = (levels[idx], levels[idx - 1]);
            RefreshList(levels);
            SortList.SelectedIndex = idx - 1;
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int idx = SortList.SelectedIndex;
        var levels = GetLevels();
        // The last row cannot move down.
        if (idx >= 0 && idx < levels.Count - 1)
        {
            (levels[idx], levels[idx + 1]) = (levels[idx + 1], levels[idx]);
            RefreshList(levels);
            SortList.SelectedIndex = idx + 1;
        }
    }

    private void ResetDefault_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilds the list from the defaults alone, discarding any edits and the grid's current
        // sort.
        var defaults = GridSortHelper.GetDefaultSort(_gridName)
            .Select(s => new SortLevel
            {
                列选项 = _columnOptions,
                列 = s.Column,
                方向 = s.Direction == ListSortDirection.Descending ? 1 : 0,
            })
            .ToList();
        RefreshList(defaults);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Levels with no column are dropped; if none remain, the window stays open.
        var levels = GetLevels().Where(l => !string.IsNullOrEmpty(l.列)).ToList();
        if (levels.Count == 0)
        {
            MessageBox.Show("请至少添加一个排序字段。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // SortSpecs stays null until this point, which is why callers also check it for null.
        SortSpecs = levels.Select(l => new GridSortHelper.SortSpec
        {
            Column = l.列,
            Direction = l.方向枚举,
        }).ToList();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private List<SortLevel> GetLevels()
    {
        // Returns a copy, so changing it leaves the displayed collection untouched until
        // RefreshList runs.
        if (SortList.ItemsSource is ObservableCollection<SortLevel> c)
            return c.ToList();
        return new List<SortLevel>();
    }
}
