using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views;

/// <summary>费用明细：通知书费用及缴费状态（vwOfficeNoticeFeeStatus），可按缴费状态过滤、人工标记跳过。</summary>
public partial class FeeListView : UserControl
{
    /// <summary>
    /// Null is passed through unchanged to NoticeFees.GetAsync on every load, including each
    /// refresh.
    /// </summary>
    private readonly FeeFilter? _filter;

    public FeeListView(FeeFilter? filter)
    {
        _filter = filter;
        InitializeComponent();
        // Loaded fires again each time the control re-enters the visual tree, so the data is
        // reloaded on every re-show, not only on first display.
        Loaded += async (_, _) => await LoadDataAsync();
        GridColumnAutoFitHelper.Attach(FeeDataGrid);
        GridHeaderHelper.ApplyAccessHeader(FeeDataGrid);
        GridSortHelper.ApplySort(FeeDataGrid, "OfficeNoticeFees");
    }

    private async Task LoadDataAsync()
    {
        try
        {
            // Each load gets its own scope, so the DbContext is disposed once the list is built
            // and the grid holds detached rows.
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            var list = await NoticeFees.GetAsync(db, _filter);
            FeeDataGrid.ItemsSource = list;
            // 按缴费状态统计
            StatusText.Text = $"共 {list.Count} 条：" + string.Join("，", list.GroupBy(f => f.缴费状态).Select(g => $"{g.Key} {g.Count()}"));
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载费用明细失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDataAsync();

    private async void ToggleSkip_Click(object sender, RoutedEventArgs e)
    {
        if (FeeDataGrid.SelectedItem is not VwOfficeNoticeFeeStatus row)
        {
            MessageBox.Show("请先在列表中选择费用。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            await NoticeFees.ToggleSkipAsync(scope.ServiceProvider.GetRequiredService<PatentDbContext>(), row.Id);
            // The grid rows are a one-time snapshot of the view, so the new skip state only shows
            // after a full reload.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"标记失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => GridSearchHelper.ShowSearch(FeeDataGrid);

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        var win = new GridSortSettingWindow(FeeDataGrid, "OfficeNoticeFees") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true && win.SortSpecs != null)
            GridSortHelper.ApplySpecs(FeeDataGrid, "OfficeNoticeFees", win.SortSpecs);
    }
}
