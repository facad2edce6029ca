/*
 * Lists receipts in a grid and runs the PDF receipt import. The list service is resolved once from
 * the application's container and may be null; LoadDataAsync reports that case instead of
 * throwing. Import instead creates a scope for each run and resolves the import service from that
 * scope. An import goes through file choice, extraction, the ReceiptImportPreviewWindow, import of
 * the confirmed list, and a result summary, then reloads the list only if something was added.
 * Grid helpers attach column fitting, headers and sorting under the key "Receipts", which the sort
 * dialog also uses.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Models;
using CnPatentManager.Services;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 收据管理视图
    /// </summary>
    public partial class ReceiptListView : UserControl
    {
        private readonly IReceiptService? _receiptService;

        public ReceiptListView()
        {
            InitializeComponent();
            // The result is null if the current application is not App, if it has no Services, or
            // if the service is not registered.
            _receiptService = (Application.Current as App)?.Services?.GetService<IReceiptService>();
            CnPatentManager.Utilities.GridColumnAutoFitHelper.Attach(ReceiptDataGrid);
            CnPatentManager.Utilities.DetailsViewFrameHelper.Attach(ReceiptDataGrid);
            CnPatentManager.Utilities.GridHeaderHelper.ApplyAccessHeader(ReceiptDataGrid);
            // The "Receipts" key has to match the one SortSetting_Click passes to the dialog and
            // to ApplySpecs.
            CnPatentManager.Utilities.GridSortHelper.ApplySort(ReceiptDataGrid, "Receipts");
            // Data loads on Loaded rather than in the constructor, and WPF can raise Loaded again
            // whenever the control is re-added, which reloads the list each time.
            Loaded += ReceiptListView_Loaded;
        }

        /// <summary>
        /// This is an async void handler, but LoadDataAsync catches its own exceptions, so nothing
        /// escapes to the dispatcher.
        /// </summary>
        private async void ReceiptListView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // Without the service, the user sees an error and the grid keeps whatever items it
                // already had.
                if (_receiptService == null)
                {
                    MessageBox.Show("收据服务未初始化，请检查配置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var receipts = await _receiptService.GetAllReceiptsAsync();
                ReceiptDataGrid.ItemsSource = receipts;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载收据数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ImportReceipt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 选择PDF文件（支持多选）
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选择收据PDF文件",
                    Filter = "PDF文件 (*.pdf)|*.pdf",
                    Multiselect = true
                };

                // If the dialog is cancelled or no files are chosen, the method ends without any
                // message.
                if (openFileDialog.ShowDialog() != true || openFileDialog.FileNames.Length == 0)
                    return;

                // 创建作用域并获取导入服务
                var pdfFilePaths = openFileDialog.FileNames;
                // The scope is disposed when the method ends, and a single importService instance
                // from it handles both extraction and import.
                using var scope = ((App)Application.Current).Services.CreateScope();
                var importService = scope.ServiceProvider.GetRequiredService<CnPatentManager.Services.IReceiptImportService>();

                // 提取数据
                var extractedReceipts = await importService.ExtractFromPdfFilesAsync(pdfFilePaths);

                // When nothing is extracted, the user gets a warning and the preview window never
                // opens.
                if (extractedReceipts.Count == 0)
                {
                    MessageBox.Show("未能从所选文件中提取到有效的收据数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 显示预览窗口
                var previewWindow = new ReceiptImportPreviewWindow(extractedReceipts)
                {
                    Owner = Window.GetWindow(this)
                };

                // Import goes ahead only when the dialog returned true and IsConfirmed is set;
                // closing the window any other way cancels it.
                if (previewWindow.ShowDialog() != true || !previewWindow.IsConfirmed)
                    return;

                // 导入数据
                var result = await importService.ImportReceiptsAsync(previewWindow.Receipts);

                // 显示导入结果
                var resultMessage = new System.Text.StringBuilder();
                // Count lines with a value of 0 are left out, except the success count, which is
                // always shown.
                resultMessage.AppendLine("导入完成！");
                resultMessage.AppendLine();
                resultMessage.AppendLine($"✔ 成功导入：{result.SuccessCount} 张收据");
                
                if (result.SkippedCount > 0)
                    resultMessage.AppendLine($"⚠ 跳过（已存在）：{result.SkippedCount} 张");
                
                if (result.FailedCount > 0)
                    resultMessage.AppendLine($"✖ 失败：{result.FailedCount} 张");
                
                if (result.StatusUpdatedCount > 0)
                    resultMessage.AppendLine($"✔ 更新案件状态：{result.StatusUpdatedCount} 个");

                if (result.Warnings.Count > 0)
                {
                    resultMessage.AppendLine();
                    resultMessage.AppendLine("警告信息：");
                    // Warnings and errors are each capped at 10 lines, so 12 warnings print 10
                    // followed by "还有 2 条警告".
                    foreach (var warning in result.Warnings.Take(10))
                    {
                        resultMessage.AppendLine($"  • {warning}");
                    }
                    if (result.Warnings.Count > 10)
                    {
                        resultMessage.AppendLine($"  ... 还有 {result.Warnings.Count - 10} 条警告");
                    }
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
                    {
                        resultMessage.AppendLine($"  ... 还有 {result.Errors.Count - 10} 条错误");
                    }
                }

                // The warning icon appears only when FailedCount is above 0; listed errors with no
                // failed receipts still use the information icon.
                MessageBox.Show(
                    resultMessage.ToString(),
                    "导入结果",
                    MessageBoxButton.OK,
                    result.FailedCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                // 刷新列表
                if (result.SuccessCount > 0)
                {
                    // The list reloads only when SuccessCount is above 0, so a run where
                    // everything was skipped leaves the grid as it was.
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the dialogs, extraction or import ends up here, and in that
                // case the list is not reloaded.
                MessageBox.Show($"导入收据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void AddReceipt_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("新增收据功能开发中...", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            CnPatentManager.Utilities.GridSearchHelper.ShowSearch(ReceiptDataGrid);
        }

        private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering gives the grid focus, so keyboard input reaches it without a click first.
            if (sender is Syncfusion.UI.Xaml.Grid.SfDataGrid grid && !grid.IsFocused)
                grid.Focus();
        }

        private void SortSetting_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new GridSortSettingWindow(ReceiptDataGrid, "Receipts")
            {
                Owner = Window.GetWindow(this)
            };
            // Specs are applied only when the dialog returns true and provides SortSpecs, under
            // the same "Receipts" key.
            if (dialog.ShowDialog() == true && dialog.SortSpecs != null)
            {
                CnPatentManager.Utilities.GridSortHelper.ApplySpecs(ReceiptDataGrid, "Receipts", dialog.SortSpecs);
            }
        }
    }
}
