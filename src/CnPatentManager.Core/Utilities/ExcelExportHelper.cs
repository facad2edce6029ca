/*
 * Sets the workbook's default font, then auto-sizes the sheet's columns and widens each used
 * column. For example, width 6 becomes 10 and then 12, while width 15 becomes 17.
 */
using ClosedXML.Excel;

namespace CnPatentManager.Utilities;

public static class ExcelExportHelper
{
    public static void FitColumns(XLWorkbook workbook, IXLWorksheet worksheet)
    {
        workbook.Style.Font.FontName = "微软雅黑";
        workbook.Style.Font.FontSize = 11;

        worksheet.Columns().AdjustToContents();
        foreach (var column in worksheet.ColumnsUsed(XLCellsUsedOptions.AllContents))
        {
            if (column.Width < 10)
                column.Width = 10;
            column.Width += 2;
        }
    }
}
