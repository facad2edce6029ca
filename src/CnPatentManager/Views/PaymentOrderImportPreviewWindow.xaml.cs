/*
 * Shows extracted payment orders in a grid, with the selected order's fee details in a second grid
 * and its source PDF in a WebView2 preview, and lets the user confirm or cancel the import. The
 * constructor binds the data and selects the first row before WebView2 has finished starting, so
 * InitWebViewAsync loads that first PDF itself. Later selections load their PDFs from the
 * selection handler once _webViewReady is set. Confirming runs ValidateData and closes with
 * DialogResult true only when it finds no problems; the caller then reads Orders and
 * DuplicateStrategy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CnPatentManager.Models;
using CnPatentManager.Services;
using Microsoft.Web.WebView2.Core;

namespace CnPatentManager.Views;

public partial class PaymentOrderImportPreviewWindow : Window
{
    public bool IsConfirmed { get; private set; }
    public List<ExtractedPaymentOrderData> Orders { get; private set; }
    /// <summary>
    /// Read from the radio button each time the property is accessed, so the caller reads it after
    /// ShowDialog returns; an unchecked or null state gives Skip.
    /// </summary>
    public PaymentOrderImportDuplicateStrategy DuplicateStrategy => UpdateRadio.IsChecked == true
        ? PaymentOrderImportDuplicateStrategy.Update
        : PaymentOrderImportDuplicateStrategy.Skip;

    /// <summary>
    /// Set only after EnsureCoreWebView2Async completes, so the selection handler never calls
    /// Navigate before CoreWebView2 exists.
    /// </summary>
    private bool _webViewReady;

    public PaymentOrderImportPreviewWindow(List<ExtractedPaymentOrderData> orders)
    {
        InitializeComponent();
        Orders = orders;
        LoadData();
        // A constructor cannot await, so the task is discarded; any failure is caught inside
        // InitWebViewAsync and shown in PdfTitle.
        _ = InitWebViewAsync();
    }

    private async System.Threading.Tasks.Task InitWebViewAsync()
    {
        try
        {
            await PdfViewer.EnsureCoreWebView2Async();
            _webViewReady = true;
            // LoadData selected row 0 before initialisation ended, and that selection skipped the
            // PDF because _webViewReady was still false, so the current selection is loaded here.
            if (OrderDataGrid.SelectedItem is ExtractedPaymentOrderData order && !string.IsNullOrEmpty(order.FilePath))
            {
                PdfViewer.CoreWebView2.Navigate(new Uri(order.FilePath).AbsoluteUri);
                PdfTitle.Text = System.IO.Path.GetFileName(order.FilePath);
            }
        }
        catch (Exception ex)
        {
            PdfTitle.Text = "PDF 预览不可用：" + ex.Message;
        }
    }

    private void LoadData()
    {
        OrderDataGrid.ItemsSource = Orders;

        // Amounts are strings, and any that fail decimal.TryParse count as 0, e.g. "120.00" and
        // "abc" total 120.
        var totalAmount = Orders.Sum(o => decimal.TryParse(o.缴费金额, out var amount) ? amount : 0);
        var totalDetails = Orders.Sum(o => o.费用明细.Count);

        SummaryText.Text = $"共 {Orders.Count} 个订单，{totalDetails} 条明细，总金额 ¥{totalAmount:N2}";

        // Setting the index raises SelectionChanged, which fills the detail grid.
        if (Orders.Count > 0)
            OrderDataGrid.SelectedIndex = 0;
    }

    private void OrderDataGrid_SelectionChanged(object sender, Syncfusion.UI.Xaml.Grid.GridSelectionChangedEventArgs e)
    {
        if (OrderDataGrid.SelectedItem is ExtractedPaymentOrderData order)
        {
            DetailDataGrid.ItemsSource = order.费用明细;

            // 加载对应的PDF文件
            if (_webViewReady && PdfViewer.CoreWebView2 != null && !string.IsNullOrEmpty(order.FilePath))
            {
                try
                {
                    // new Uri throws on a path it cannot parse; the failure is logged and the
                    // title replaced, while the previously loaded PDF stays in view.
                    PdfViewer.CoreWebView2.Navigate(new Uri(order.FilePath).AbsoluteUri);
                    PdfTitle.Text = System.IO.Path.GetFileName(order.FilePath);
                }
                catch (Exception ex)
                {
                    PdfTitle.Text = "（无法读取该文件）";
                    App.LogError("读取导入文件信息失败", ex);
                }
            }
        }
        else
        {
            // Cleared so the previous order's details do not stay on screen.
            DetailDataGrid.ItemsSource = null;
        }
    }

    private void ConfirmImport_Click(object sender, RoutedEventArgs e)
    {
        var validationErrors = ValidateData();

        if (validationErrors.Count > 0)
        {
            // Only the first 10 problems are listed; with 13, the message shows 10 followed by a
            // line counting the other 3.
            var message = "数据验证失败，请修正以下问题：\n\n" + string.Join("\n", validationErrors.Take(10));
            if (validationErrors.Count > 10)
                message += $"\n\n... 还有 {validationErrors.Count - 10} 个问题";

            MessageBox.Show(message, "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        IsConfirmed = true;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        IsConfirmed = false;
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Produces one message per problem rather than per order: an empty order number adds one, and
    /// each detail can add up to two, so identical messages can repeat. An order with no details is
    /// only checked for its number.
    /// </summary>
    private List<string> ValidateData()
    {
        var errors = new List<string>();

        foreach (var order in Orders)
        {
            if (string.IsNullOrWhiteSpace(order.订单号))
                errors.Add("存在订单号为空的订单");

            foreach (var detail in order.费用明细)
            {
                if (string.IsNullOrWhiteSpace(detail.申请号))
                    errors.Add($"订单 {order.订单号} 中存在申请号为空的明细");

                if (string.IsNullOrWhiteSpace(detail.费用种类))
                    errors.Add($"订单 {order.订单号} 中申请号 {detail.申请号} 的费用种类为空");
            }
        }

        return errors;
    }
}
