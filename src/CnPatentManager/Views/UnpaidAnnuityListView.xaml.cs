/*
 * Shows the annuities still to be paid in a grid, with a count and a money total, and exports them
 * as a batch payment spreadsheet. Each load opens a fresh DI scope, fetches unpaid annuities and
 * all applicants, and builds rows with the optional filter and today's date through
 * UnpaidAnnuityRows.Build. _rows keeps the last built list, and export reuses it rather than
 * querying again. The constructor attaches the grid helpers, with the sort settings keyed
 * "UnpaidAnnuity".
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views;

/// <summary>应缴年费（vwUnpaidAnnuity），按到期日过滤，缴费人取自申请人；导出批量网上缴费表。</summary>
public partial class UnpaidAnnuityListView : UserControl
{
    private readonly UnpaidFilter? _filter;
    /// <summary>
    /// Starts empty, so an export before the first successful load reports that there is nothing to
    /// export instead of failing.
    /// </summary>
    private List<UnpaidAnnuityDisplay> _rows = new();

    public UnpaidAnnuityListView(UnpaidFilter? filter)
    {
        _filter = filter;
        InitializeComponent();
        // Loaded can fire again whenever the control re-enters the visual tree, and each time it
        // reloads the data.
        Loaded += async (_, _) => await LoadDataAsync();
        GridColumnAutoFitHelper.Attach(UnpaidDataGrid);
        GridHeaderHelper.ApplyAccessHeader(UnpaidDataGrid);
        GridSortHelper.ApplySort(UnpaidDataGrid, "UnpaidAnnuity");
    }

    private async Task LoadDataAsync()
    {
        try
        {
            // A new scope per load means scoped services live only for this one load.
            using var scope = ((App)Application.Current).Services.CreateScope();
            var unpaid = await scope.ServiceProvider.GetRequiredService<IAnnuityService>().GetUnpaidAnnuityAsync();
            var applicants = await scope.ServiceProvider.GetRequiredService<IApplicantService>().GetAllApplicantsAsync();
            _rows = UnpaidAnnuityRows.Build(unpaid, applicants, _filter, DateTime.Today);
            UnpaidDataGrid.ItemsSource = _rows;
            // Sums 年费, 滞纳金 and 恢复费 for each row, with a null 恢复费 counting as 0; for example, 900 +
            // 45 + null adds 945, and the total is shown as "#,##0.00".
            SummaryText.Text = $"共 {_rows.Count} 条，合计 {_rows.Sum(r => r.年费 + r.滞纳金 + (r.恢复费 ?? 0)):#,##0.00} 元";
        }
        catch (Exception ex)
        {
            // _rows and the grid are assigned only after both fetches and Build succeed, so a
            // failure leaves the previous rows in place.
            MessageBox.Show($"加载应缴年费失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDataAsync();

    private void ExportBatch_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0)
        {
            MessageBox.Show("没有可导出的数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = "Excel 文件 (*.xlsx)|*.xlsx",
            FileName = $"批量缴费_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            Title = "导出批量网上缴费表",
        };
        // ShowDialog returns a nullable bool, so both cancel and close skip the export.
        if (dialog.ShowDialog() != true) return;
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var count = UnpaidAnnuityRows.Export(scope.ServiceProvider.GetRequiredService<PatentDbContext>(), _rows, dialog.FileName);
            MessageBox.Show($"导出成功！\n\n文件保存至：{dialog.FileName}\n共 {count} 行（提交前请删除最后两列辅助列）",
                "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e) => GridSearchHelper.ShowSearch(UnpaidDataGrid);

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        var win = new GridSortSettingWindow(UnpaidDataGrid, "UnpaidAnnuity") { Owner = Window.GetWindow(this) };
        // Specs are applied only when the dialog is confirmed and has returned specs.
        if (win.ShowDialog() == true && win.SortSpecs != null)
            GridSortHelper.ApplySpecs(UnpaidDataGrid, "UnpaidAnnuity", win.SortSpecs);
    }
}
