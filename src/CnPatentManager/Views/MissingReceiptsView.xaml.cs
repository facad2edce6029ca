/*
 * Loads the rows from a database view into _missingReceipts, which is both the grid's ItemsSource
 * and the source for the Excel export. The export writes a bold header row and then one bordered
 * row per record with ClosedXML. It saves the workbook to the path chosen in a save dialog.
 * Because the export iterates the loaded list, its rows follow load order, not the grid's current
 * sort. The sort setting window uses the same "MissingReceipts" key as the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CnPatentManager.Data;
using CnPatentManager.Models;
using Syncfusion.UI.Xaml.Grid;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views;

public partial class MissingReceiptsView : UserControl
{
    /// <summary>
    /// It starts empty, so exporting before any load shows the no-data message.
    /// </summary>
    private List<VwMissingReceipts> _missingReceipts = new();

    public MissingReceiptsView()
    {
        InitializeComponent();
        GridColumnAutoFitHelper.Attach(MissingReceiptsGrid);
        GridHeaderHelper.ApplyAccessHeader(MissingReceiptsGrid);
        GridSortHelper.ApplySort(MissingReceiptsGrid, "MissingReceipts");
        Loaded += MissingReceiptsView_Loaded;
    }

    private void MissingReceiptsView_Loaded(object sender, RoutedEventArgs e)
    {
        LoadData();
    }

    private void LoadData()
    {
        using var scope = ((App)Application.Current).Services.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
        
        // ToList runs the query before the scope and context are disposed, so the grid holds plain
        // objects.
        _missingReceipts = dbContext.缺少收据的缴费记录视图.ToList();
        MissingReceiptsGrid.ItemsSource = _missingReceipts;
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        GridSearchHelper.ShowSearch(MissingReceiptsGrid);
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        LoadData();
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // An empty result stops the export before the save dialog opens.
            if (_missingReceipts == null || !_missingReceipts.Any())
            {
                MessageBox.Show("没有可导出的数据", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var saveFileDialog = new SaveFileDialog
            {
                Filter = "Excel 文件 (*.xlsx)|*.xlsx",
                FileName = $"缺少收据的缴费记录_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                Title = "导出缺少收据的缴费记录"
            };

            // ShowDialog returns a nullable bool, so only an explicit true continues.
            if (saveFileDialog.ShowDialog() != true)
                return;

            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add("缺少收据的缴费记录");

            // 表头（7 列）
            var headers = new string[]
            {
                "网上缴费订单号", "申请号", "支付时间", "费用种类", "费用金额", "票据抬头", "统一社会信用代码"
            };

            // ClosedXML cells are 1-based, so header i goes to column i + 1 of row 1.
            for (int i = 0; i < headers.Length; i++)
            {
                var cell = worksheet.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.LightGray;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }

            // Data starts on row 2, directly under the header.
            int row = 2;
            foreach (var record in _missingReceipts)
            {
                worksheet.Cell(row, 1).Value = record.网上缴费订单号;
                worksheet.Cell(row, 2).Value = record.申请号;
                // Only the date part of the payment time is written, and a null time becomes an
                // empty string.
                worksheet.Cell(row, 3).Value = record.支付时间?.ToString("yyyy-MM-dd") ?? "";
                worksheet.Cell(row, 4).Value = record.费用种类;
                worksheet.Cell(row, 5).Value = record.费用金额;
                worksheet.Cell(row, 6).Value = record.票据抬头;
                // A null credit code becomes an empty string.
                worksheet.Cell(row, 7).Value = record.统一社会信用代码 ?? "";

                // 设置边框
                for (int col = 1; col <= headers.Length; col++)
                {
                    var cell = worksheet.Cell(row, col);
                    cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                }

                row++;
            }

            // 自动调整列宽
            CnPatentManager.Utilities.ExcelExportHelper.FitColumns(workbook, worksheet);
            // Column widths are fitted before saving, after every cell is filled.
            workbook.SaveAs(saveFileDialog.FileName);
            
            // The reported count is the list length, which equals the number of data rows written.
            MessageBox.Show($"导出成功！\n\n文件保存至：{saveFileDialog.FileName}\n共导出 {_missingReceipts.Count} 条记录",
                "导出成功",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure in building or saving the workbook, such as SaveAs being unable to
            // write, is shown here.
            MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        var win = new GridSortSettingWindow(MissingReceiptsGrid, "MissingReceipts") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true && win.SortSpecs != null)
            GridSortHelper.ApplySpecs(MissingReceiptsGrid, "MissingReceipts", win.SortSpecs);
    }
}
