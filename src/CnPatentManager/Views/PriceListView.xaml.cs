/*
 * Shows the built-in annual fee price table. Rows from 年费价格 are read through a scoped
 * PatentDbContext, sorted by 专利类型 and then 年度, on Loaded and on Refresh. Column fitting, headers,
 * search and sort settings are set up through grid helpers, with the sort settings stored under
 * the key "Prices".
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views;

public partial class PriceListView : UserControl
{
    public PriceListView()
    {
        InitializeComponent();

        // 只读 UI 服务
        GridColumnAutoFitHelper.Attach(PriceDataGrid);
        GridHeaderHelper.ApplyAccessHeader(PriceDataGrid);
        // 加载持久化的排序配置
        GridSortHelper.ApplySort(PriceDataGrid, "Prices");

        // 数据加载改为异步：先让窗口/控件完成渲染，再拉取数据
        Loaded += PriceListView_Loaded;
    }

    private async void PriceListView_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async System.Threading.Tasks.Task LoadDataAsync()
    {
        try
        {
            // The context is disposed at the end of the method; ToListAsync has already turned the
            // results into a list, so the grid holds plain objects and no open query.
            using var scope = ((App)Application.Current).Services.CreateScope();
            var patentDb = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            // The sort groups rows by patent type, with years in order within each type.
            var prices = await patentDb.年费价格
                .OrderBy(p => p.专利类型)
                .ThenBy(p => p.年度)
                .ToListAsync();
            PriceDataGrid.ItemsSource = prices;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载年费价格数据失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private void Info_Click(object sender, RoutedEventArgs e)
    {
        // The text is fixed and does not read the table, so the year ranges stated here are not
        // checked against the loaded rows.
        MessageBox.Show("年费价格数据已内置在系统中，包含发明、实用新型、外观设计三种专利类型的年费价格。\n\n" +
                       "- 发明专利：1-20年\n" +
                       "- 实用新型：1-10年\n" +
                       "- 外观设计：1-15年\n\n" +
                       "减70%和减85%为费减后需支付的金额。\n\n" +
                       "注意：价格数据随程序内置，软件内不可修改；如需调整，请由开发者修改后随新版本发布。",
            "年费价格说明", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        GridSearchHelper.ShowSearch(PriceDataGrid);
    }

    private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Gives the grid keyboard focus as soon as the pointer enters it, without a click.
        if (sender is Syncfusion.UI.Xaml.Grid.SfDataGrid dataGrid && !dataGrid.IsFocused)
        {
            dataGrid.Focus();
        }
    }

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        var win = new GridSortSettingWindow(PriceDataGrid, "Prices")
        {
            Owner = Window.GetWindow(this)
        };
        // New specs are applied only when the dialog is confirmed and returns specs, under the
        // same "Prices" key that the constructor's ApplySort reads.
        if (win.ShowDialog() == true && win.SortSpecs != null)
        {
            GridSortHelper.ApplySpecs(PriceDataGrid, "Prices", win.SortSpecs);
        }
    }
}
