/*
 * Shows receipts extracted from PDFs in a modal dialog so the user can check them before import.
 * The constructor binds the list, shows a summary, selects the first row, and starts WebView2
 * initialization without waiting for it. Selecting a row fills the fee-detail grid and, once the
 * viewer is ready, opens that receipt's file in it. Because initialization can finish after the
 * first row is selected, InitWebViewAsync itself opens whatever row is selected at that moment.
 * Confirm validates the receipts and sets IsConfirmed and DialogResult to true only when no errors
 * are found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Services;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 收据导入预览窗口
    /// </summary>
    public partial class ReceiptImportPreviewWindow : Window
    {
        /// <summary>
        /// WebView2 是否已初始化完成（用于安全导航预览PDF）
        /// </summary>
        private bool _webViewReady;

        /// <summary>
        /// 用户是否确认导入
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// 提取的收据数据列表
        /// </summary>
        public List<ExtractedReceiptData> Receipts { get; private set; }

        /// <summary>
        /// The caller's list is stored by reference, so the Receipts read after the dialog closes
        /// is the same list object that was passed in.
        /// </summary>
        public ReceiptImportPreviewWindow(List<ExtractedReceiptData> receipts)
        {
            InitializeComponent();
            Receipts = receipts;
            // LoadData selects a row while _webViewReady is still false, so that selection change
            // fills only the detail grid and does not preview the PDF.
            LoadData();
            // The task is discarded, but the whole method body is inside a try block, so failures
            // end up in PdfTitle and do not leave a faulted task unobserved.
            _ = InitWebViewAsync();
        }

        /// <summary>
        /// 初始化 WebView2 内置 PDF 预览器
        /// </summary>
        private async Task InitWebViewAsync()
        {
            try
            {
                await PdfViewer.EnsureCoreWebView2Async();
                // The flag is set before the selection is read, so every selection change after
                // this point can navigate the viewer.
                _webViewReady = true;
                // This catches up on the row that LoadData selected while the viewer was still
                // initializing.
                if (ReceiptDataGrid.SelectedItem is ExtractedReceiptData r && !string.IsNullOrEmpty(r.FilePath))
                {
                    PdfViewer.CoreWebView2.Navigate(new Uri(r.FilePath).AbsoluteUri);
                    PdfTitle.Text = System.IO.Path.GetFileName(r.FilePath);
                }
            }
            catch (Exception ex)
            {
                // If EnsureCoreWebView2Async throws, _webViewReady stays false, and later
                // selections update only the detail grid.
                PdfTitle.Text = "PDF 预览不可用：" + ex.Message;
            }
        }

        /// <summary>
        /// 加载数据并计算汇总
        /// </summary>
        private void LoadData()
        {
            // Each 总金额 string is parsed and empty or unparseable amounts count as 0, so "120.00",
            // "abc" and "30" add up to 150.00.
            ReceiptDataGrid.ItemsSource = Receipts;

            // 计算汇总信息
            decimal totalAmount = Receipts.Sum(r =>
                decimal.TryParse(r.总金额, out decimal amt) ? amt : 0m);
            // Count is read directly, so each receipt's 费用明细 must be non-null here.
            int detailCount = Receipts.Sum(r => r.费用明细.Count);

            SummaryText.Text = $"共 {Receipts.Count} 张收据，{detailCount} 条明细，总金额 ¥{totalAmount:N2}";

            // 默认选中第一行
            if (Receipts.Count > 0)
            {
                // This raises SelectionChanged, which fills the detail grid for the first receipt.
                ReceiptDataGrid.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// 收据表格选择变化（显示右侧费用明细 + 预览对应PDF）
        /// </summary>
        private void ReceiptDataGrid_SelectionChanged(object? sender, Syncfusion.UI.Xaml.Grid.GridSelectionChangedEventArgs e)
        {
            // When the selection is cleared or the item is not a receipt, the else branch empties
            // the detail grid.
            if (ReceiptDataGrid.SelectedItem is ExtractedReceiptData receipt)
            {
                DetailDataGrid.ItemsSource = receipt.费用明细;
                // Navigation needs a ready viewer and a file path; without them, only the details
                // change.
                if (_webViewReady && PdfViewer.CoreWebView2 != null && !string.IsNullOrEmpty(receipt.FilePath))
                {
                    try
                    {
                        PdfViewer.CoreWebView2.Navigate(new Uri(receipt.FilePath).AbsoluteUri);
                        PdfTitle.Text = System.IO.Path.GetFileName(receipt.FilePath);
                    }
                    catch (Exception ex)
                    {
                        // 耦合性：单个 PDF 文件出错（损坏/无权限/访问失败等）只作为预览状态提示，
                        // 不影响当前选中行/右侧明细显示，保证切换流畅不打断用户。
                        PdfTitle.Text = "（无法读取该文件）";
                        // The failure is logged as well as shown, and the selected row and its
                        // details stay as they are.
                        App.LogError("读取导入文件信息失败", ex);
                    }
                }
            }
            else
            {
                DetailDataGrid.ItemsSource = null;
            }
        }

        /// <summary>
        /// 确认导入按钮
        /// </summary>
        private void ConfirmImport_Click(object sender, RoutedEventArgs e)
        {
            // 验证数据
            var validationErrors = ValidateData();
            
            // At most 10 messages are listed, so 13 errors show the first 10 followed by "还有 3
            // 个问题".
            if (validationErrors.Count > 0)
            {
                var message = "数据验证失败，请修正以下问题：\n\n" + string.Join("\n", validationErrors.Take(10));
                if (validationErrors.Count > 10)
                {
                    message += $"\n\n... 还有 {validationErrors.Count - 10} 个问题";
                }
                
                MessageBox.Show(message, "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returning here leaves the window open with IsConfirmed still false.
                return;
            }

            IsConfirmed = true;
            // ShowDialog then returns true, and ReceiptListView checks both this result and
            // IsConfirmed before importing.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// 取消按钮
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            IsConfirmed = false;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// 验证数据
        /// </summary>
        private List<string> ValidateData()
        {
            var errors = new List<string>();

            foreach (var receipt in Receipts)
            {
                // A receipt missing both fields adds two messages, and in that case the second one
                // shows an empty receipt number.
                if (string.IsNullOrWhiteSpace(receipt.票据号码))
                {
                    errors.Add("存在票据号码为空的收据");
                }

                if (string.IsNullOrWhiteSpace(receipt.申请号))
                {
                    errors.Add($"票据 {receipt.票据号码} 的申请号为空");
                }
            }

            return errors;
        }
    }
}
