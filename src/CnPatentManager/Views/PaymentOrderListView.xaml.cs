/*
 * Lists all payment orders in a grid and runs the import of payment-order PDFs. Orders are loaded
 * from IPaymentOrderService in a new DI scope on Loaded, on Refresh, and after an import that
 * added or updated orders. An import follows a fixed order: the user picks PDFs,
 * IPaymentOrderImportService extracts them, PaymentOrderImportPreviewWindow is shown modally, and
 * the confirmed orders are imported with the duplicate strategy chosen in that window. The
 * resulting counts and messages are then summarised. Column fitting, headers, search and sort
 * settings are handed to helpers, and the sort settings are stored under the key "PaymentOrders".
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views;

public partial class PaymentOrderListView : UserControl
{
    public PaymentOrderListView()
    {
        InitializeComponent();

        // Data is fetched on Loaded, not in the constructor, so the control is in the visual tree
        // before the query runs.
        Loaded += PaymentOrderListView_Loaded;

        // 只读 UI 服务：列宽自动适应
        GridColumnAutoFitHelper.Attach(OrderDataGrid);

        // 明细视图框线
        DetailsViewFrameHelper.Attach(OrderDataGrid);
        GridHeaderHelper.ApplyAccessHeader(OrderDataGrid);
        // 加载持久化的排序配置
        GridSortHelper.ApplySort(OrderDataGrid, "PaymentOrders");
    }

    /// <summary>
    /// Exceptions from the load are caught inside LoadDataAsync, so this async void handler does
    /// not let them escape to the dispatcher.
    /// </summary>
    private async void PaymentOrderListView_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async System.Threading.Tasks.Task LoadDataAsync()
    {
        try
        {
            // The scope is disposed when the method returns, so the scoped services used for this
            // query live only for this call.
            using var scope = ((App)Application.Current).Services.CreateScope();
            var paymentOrderService = scope.ServiceProvider.GetRequiredService<IPaymentOrderService>();
            var orders = await paymentOrderService.GetAllPaymentOrdersAsync();
            OrderDataGrid.ItemsSource = orders;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载缴费订单数据失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // 新增缴费订单
    private void AddOrder_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("新增缴费订单功能开发中...", "提示",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The whole flow sits in one try block: a failure in the dialog, extraction, preview or import
    /// is reported as a single error message, and the grid is not reloaded.
    /// </summary>
    private async void ImportPaymentOrder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 选择PDF文件
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择缴费订单PDF文件",
                Filter = "PDF文件 (*.pdf)|*.pdf",
                Multiselect = true,
                InitialDirectory = @"C:\Users\evtenix\OneDrive\01_Patent\20_Clients\bridarel\网上缴费订单"
            };

            // Cancelling the dialog or selecting nothing returns without any message.
            if (openFileDialog.ShowDialog() != true || openFileDialog.FileNames.Length == 0)
                return;

            var selectedFiles = openFileDialog.FileNames;

            // 提取数据
            using var scope = ((App)Application.Current).Services.CreateScope();
            var importService = scope.ServiceProvider.GetRequiredService<IPaymentOrderImportService>();

            var extractedData = await importService.ExtractFromPdfFilesAsync(selectedFiles);

            if (extractedData.Count == 0)
            {
                MessageBox.Show("未能从所选文件中提取到有效的缴费订单数据。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 显示预览窗口
            var previewWindow = new PaymentOrderImportPreviewWindow(extractedData)
            {
                Owner = Window.GetWindow(this)
            };

            // DialogResult becomes true only through the preview's confirm path, which also sets
            // IsConfirmed; closing it any other way imports nothing.
            if (previewWindow.ShowDialog() != true || !previewWindow.IsConfirmed)
                return;

            // 使用用户在对话框中选择的重复处理策略
            var strategy = previewWindow.DuplicateStrategy;

            // 执行导入
            var result = await importService.ImportPaymentOrdersAsync(previewWindow.Orders, strategy);

            // 显示结果
            var resultMessage = new StringBuilder();
            resultMessage.AppendLine("导入完成！");
            resultMessage.AppendLine();
            // The success line is always printed, even with a count of 0; the other count lines
            // appear only when their count is above zero.
            resultMessage.AppendLine($"✔ 成功导入：{result.SuccessCount} 个订单");

            if (result.UpdatedCount > 0)
                resultMessage.AppendLine($"✔ 更新：{result.UpdatedCount} 个订单");

            if (result.SkippedCount > 0)
                resultMessage.AppendLine($"⚠ 跳过（已存在）：{result.SkippedCount} 个");

            if (result.FailedCount > 0)
                resultMessage.AppendLine($"✖ 失败：{result.FailedCount} 个");

            if (result.StatusUpdatedCount > 0)
                resultMessage.AppendLine($"✔ 更新案件状态：{result.StatusUpdatedCount} 个");

            if (result.Warnings.Count > 0)
            {
                resultMessage.AppendLine();
                resultMessage.AppendLine("警告信息：");
                // At most 10 warnings are listed; with 14, a final line counts the remaining 4.
                // Errors are truncated below in the same way.
                foreach (var warning in result.Warnings.Take(10))
                {
                    resultMessage.AppendLine($"  • {warning}");
                }
                if (result.Warnings.Count > 10)
                    resultMessage.AppendLine($"  ... 还有 {result.Warnings.Count - 10} 条警告");
            }

            if (result.Errors.Count > 0)
            {
                resultMessage.AppendLine();
                resultMessage.AppendLine("错误信息：");
                foreach (var error in result.Errors.Take(10))
                {
                    resultMessage.AppendLine($"  • {error}");
                }
                if (result.Errors.Count > 10)
                    resultMessage.AppendLine($"  ... 还有 {result.Errors.Count - 10} 条错误");
            }

            // The warning icon depends only on FailedCount; entries in Errors alone still show the
            // information icon.
            MessageBox.Show(resultMessage.ToString(), "导入结果",
                MessageBoxButton.OK,
                result.FailedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // 刷新数据
            if (result.SuccessCount > 0 || result.UpdatedCount > 0)
            {
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导入缴费订单失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        GridSearchHelper.ShowSearch(OrderDataGrid);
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
        var win = new GridSortSettingWindow(OrderDataGrid, "PaymentOrders")
        {
            Owner = Window.GetWindow(this)
        };
        // New specs are applied only when the dialog is confirmed and returns specs, under the
        // same "PaymentOrders" key that the constructor's ApplySort reads.
        if (win.ShowDialog() == true && win.SortSpecs != null)
        {
            GridSortHelper.ApplySpecs(OrderDataGrid, "PaymentOrders", win.SortSpecs);
        }
    }
}
