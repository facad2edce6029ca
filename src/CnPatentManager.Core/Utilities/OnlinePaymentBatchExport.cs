/*
 * Turns unpaid-annuity display rows into rows of a batch online-payment spreadsheet and writes
 * them with ClosedXML. BuildRows runs first. For each item it infers the business type from the
 * application number, then emits up to three rows: annual fee, late fee and restoration fee. Fee
 * names come from BuildAnnualFeeName, BuildLateFeeName or the fixed restore name. WriteSheet then
 * lays the resulting BatchPaymentRow list out under Headers, with running sequence numbers, and
 * marks columns 10 and 11 as helper columns to delete before upload.
 */
using System.Text.Json;
using ClosedXML.Excel;
using CnPatentManager.Views;

namespace CnPatentManager.Utilities;

/// <summary>
/// 「批量缴费模板」导出：把未缴年费写成国家知识产权局"网上缴费"批量导入模板的行。
///
/// 本工具只生成 Excel，不提交；提交由操作者在国知局网上缴费系统的"批量网上缴费"页面自行完成。
/// </summary>
public static class OnlinePaymentBatchExport
{
    /// <summary>
    /// These strings serve as the business-type column value, as the keys of MaxAnnuityYear and as
    /// the prefix of generated fee names, so changing one affects all three uses.
    /// </summary>
    public const string BusinessTypeInvention = "发明";
    public const string BusinessTypeUtility = "实用新型";
    public const string BusinessTypeDesign = "外观设计";

    /// <summary>年费各年上限（符合《专利法》及实施细则）。</summary>
    private static readonly Dictionary<string, int> MaxAnnuityYear = new(StringComparer.Ordinal)
    {
        [BusinessTypeInvention] = 20,
        [BusinessTypeUtility] = 10,
        [BusinessTypeDesign] = 15,
    };

    private const string RestoreFeeName = "恢复权利请求费";

    /// <summary>批量缴费模板表头（11 列，含最后两列辅助列）。</summary>
    public static readonly string[] Headers =
    {
        "序号",
        "申请号/专利号/国际申请号/海牙转交编号",
        "业务类型",
        "票据抬头",
        "统一社会信用代码",
        "费用种类",
        "外币金额",
        "费用金额（人民币）",
        "备注",
        "删除缴费截止日期",
        "删除专利名称",
    };

    /// <summary>辅助列（列号），提交前须删除。</summary>
    private static readonly int[] DeleteHintColumns = { 10, 11 }; // 缴费截止日期、专利名称（工具辅助列）

    /// <summary>
    /// 由申请号第 5 位推断业务类型（发明/实用新型/外观设计）；无法判定时返回空串。
    /// </summary>
    public static string GetBusinessType(string? applicationNumber)
    {
        if (string.IsNullOrWhiteSpace(applicationNumber) || applicationNumber.Length < 5)
            return string.Empty;
        // Index 4 is the fifth character. For example, "2023101234567" has '1' there and maps to
        // 发明, and "2022201234567" has '2' and maps to 实用新型. Any unlisted digit or a letter yields
        // the empty string, which the fee-name builders treat as unknown.
        var code = applicationNumber[4];
        return code switch
        {
            '1' => BusinessTypeInvention,
            '2' => BusinessTypeUtility,
            '3' => BusinessTypeDesign,
            '6' => BusinessTypeDesign,
            '8' => BusinessTypeInvention,
            '9' => BusinessTypeUtility,
            _ => string.Empty,
        };
    }

    /// <summary>年费种类标准全名，例如 "发明专利第3年年费"；超出年度范围或类型未知时返回空串。</summary>
    public static string BuildAnnualFeeName(string businessType, int year)
    {
        // GetBaseType returns empty for anything but the three constants, which also guarantees
        // that the MaxAnnuityYear lookup below finds its key.
        var type = GetBaseType(businessType);
        if (string.IsNullOrEmpty(type)) return string.Empty;
        // For example, 发明 with year 21, 实用新型 with year 11, or any type with year 0 returns empty,
        // while (实用新型, 3) gives "实用新型专利第3年年费".
        if (year < 1 || year > MaxAnnuityYear[type]) return string.Empty;
        return $"{type}专利第{year}年年费";
    }

    /// <summary>滞纳金统一费用种类：国知局模板称 "发明专利年费滞纳金"（按 发明/实用/外观 细分）。</summary>
    public static string BuildLateFeeName(string businessType)
    {
        var type = GetBaseType(businessType);
        // For example, 外观设计 gives "外观设计专利年费滞纳金"; an unknown type gives empty, which BuildRows
        // turns into an explanatory remark.
        return string.IsNullOrEmpty(type) ? string.Empty : type + "专利年费滞纳金";
    }

    /// <summary>规范化业务类型：非三类之一时返回空串。</summary>
    private static string GetBaseType(string? businessType) => businessType switch
    {
        BusinessTypeInvention => BusinessTypeInvention,
        BusinessTypeUtility => BusinessTypeUtility,
        BusinessTypeDesign => BusinessTypeDesign,
        _ => string.Empty,
    };

    /// <summary>
    /// 把未缴年费拆行：年费行 + 滞纳金行 + 恢复权利请求费行，金额填"费用金额（人民币）"列、"外币金额"留空。
    /// </summary>
    /// <param name="items">未缴年费行</param>
    /// <param name="creditCodes">缴费人名称 → 统一社会信用代码，空白则该行留空</param>
    /// <param name="patentNames">申请号 → 专利名称，用于辅助列（提交前由操作者删除辅助列）</param>
    public static List<BatchPaymentRow> BuildRows(
        IEnumerable<UnpaidAnnuityDisplay> items,
        IReadOnlyDictionary<string, string> creditCodes,
        IReadOnlyDictionary<string, string> patentNames)
    {
        var rows = new List<BatchPaymentRow>();
        foreach (var item in items)
        {
            // A blank payer becomes a visible placeholder, so the invoice-title column is never
            // empty. The placeholder or the trimmed name is also the key used to look up the
            // credit code.
            var payer = string.IsNullOrWhiteSpace(item.缴费人) ? "（未指定缴费人）" : item.缴费人.Trim();
            var businessType = GetBusinessType(item.申请号);
            var patentName = patentNames.TryGetValue(item.申请号, out var pn) ? pn : string.Empty;

            // The local function captures item, payer, businessType and patentName, so all rows of
            // one item share them and differ only in fee name, amount and remark. A credit code
            // that is found but blank is stored as null.
            BatchPaymentRow NewRow(string feeName, decimal amount, string remark) => new()
            {
                    申请号 = item.申请号,
                    业务类型 = businessType,
                    票据抬头 = payer,
                    统一社会信用代码 = creditCodes.TryGetValue(payer, out var code)
                        ? (string.IsNullOrWhiteSpace(code) ? null : code.Trim())
                        : null,
                    费用种类 = feeName,
                    金额 = amount,
                    备注 = remark,
                    缴费截止日期 = item.到期日,
                    专利名称 = patentName,
            };

            // 当前应缴年费行（年费 > 0）
            if (item.年费 > 0)
            {
                var annualName = BuildAnnualFeeName(businessType, item.年度);
                var annualRemark = string.Empty;
                // An empty name has two causes, told apart by whether a business type was found.
                // With no type, the remark repeats year and amount; for example, year 3 and 900
                // format as "第 3 年年费 900 元". With a type, the year lies outside the MaxAnnuityYear
                // range.
                if (string.IsNullOrEmpty(annualName))
                {
                    annualRemark = businessType.Length == 0
                        ? $"未能按申请号判定业务类型，费用种类留空（第 {item.年度} 年年费 {item.年费:0.##} 元）"
                        : $"第 {item.年度} 年年费不在国知局批量单枚举范围内，费用种类留空";
                }
                // The row is added even with an empty fee name, so the amount still reaches the
                // sheet and the remark says why the fee kind is blank.
                rows.Add(NewRow(annualName, item.年费, annualRemark));
            }

            // 滞纳金行（滞纳金 > 0）
            if (item.滞纳金 > 0)
            {
                var lateName = BuildLateFeeName(businessType);
                var lateRemark = string.IsNullOrEmpty(lateName)
                    ? $"未能按申请号判定业务类型，费用种类留空（滞纳金 {item.滞纳金:0.##} 元）"
                    : string.Empty;
                // As with the annual fee, a late-fee row without a name is still emitted, and its
                // remark carries the amount.
                rows.Add(NewRow(lateName, item.滞纳金, lateRemark));
            }

            // 恢复权利请求费行（恢复费 > 0）
            if (item.恢复费 > 0)
                rows.Add(NewRow(RestoreFeeName, item.恢复费.Value, string.Empty));
        }
        // Rows come out grouped per item in the order annual, late, restore. A null restoration
        // fee compares as not greater than zero and adds no row.
        return rows;
    }

    /// <summary>写出「批量缴费模板」一个工作表（含表头、填充、辅助列批注）。</summary>
    public static void WriteSheet(IXLWorksheet worksheet, IEnumerable<BatchPaymentRow> rows)
    {
        // "@" keeps columns 2 and 5 as text. Column 8 shows two decimals with thousands
        // separators, and column 10 shows the deadline as a date.
        worksheet.Column(1).Style.NumberFormat.Format = "0";
        worksheet.Column(2).Style.NumberFormat.Format = "@";
        worksheet.Column(5).Style.NumberFormat.Format = "@";
        worksheet.Column(8).Style.NumberFormat.Format = "#,##0.00";
        worksheet.Column(10).Style.NumberFormat.Format = "yyyy-mm-dd";

        for (var c = 0; c < Headers.Length; c++)
        {
            var cell = worksheet.Cell(1, c + 1);
            cell.Value = Headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = DeleteHintColumns.Contains(c + 1)
                ? XLColor.LightSalmon : XLColor.LightGray; // 辅助列用浅橙底提示「删除」
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            cell.Style.Alignment.WrapText = true;
        }

        // 「删除…」辅助列加批注，提示操作者提交国知局前手工删除（提交前须删）
        try
        {
            foreach (var col in DeleteHintColumns)
                worksheet.Cell(1, col).CreateComment().AddText("提交到国家知识产权局网站前请删除本列（仅供人工核对）。");
        }
        catch
        {
            // 批注非关键要素，写入失败不影响导出
        }

        // Data starts under the header in row 2, and seq advances together with row, so the
        // sequence number is always row - 1.
        var row = 2;
        var seq = 1;
        foreach (var r in rows)
        {
            worksheet.Cell(row, 1).Value = seq;                 // 序号
            worksheet.Cell(row, 2).Value = r.申请号;             // 文本格式，前导零/长号不丢
            worksheet.Cell(row, 3).Value = r.业务类型;           // 发明/实用新型/外观设计
            worksheet.Cell(row, 4).Value = r.票据抬头;           // 缴费人
            worksheet.Cell(row, 5).Value = r.统一社会信用代码 ?? string.Empty;
            worksheet.Cell(row, 6).Value = r.费用种类;           // 标准全名，如 发明专利第3年年费
            // 第 7 列「外币金额」留空
            worksheet.Cell(row, 8).Value = r.金额;               // 费用金额（人民币）
            worksheet.Cell(row, 9).Value = r.备注;               // 备注
            worksheet.Cell(row, 10).Value = r.缴费截止日期;      // 辅助：提交前手工删
            worksheet.Cell(row, 11).Value = r.专利名称;          // 辅助：提交前手工删
            // All 11 columns get a border, including column 7, which is left empty.
            for (var c = 1; c <= Headers.Length; c++) worksheet.Cell(row, c).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            row++;
            seq++;
        }

        worksheet.SheetView.FreezeRows(1);
        ExcelExportHelper.FitColumns(worksheet.Workbook, worksheet);
        // FitColumns has already run, so Math.Max only widens columns whose fitted width is below
        // these minimums and never narrows a wider fit.
        worksheet.Column(2).Width = Math.Max(worksheet.Column(2).Width, 22);
        worksheet.Column(3).Width = Math.Max(worksheet.Column(3).Width, 20);
        worksheet.Column(6).Width = Math.Max(worksheet.Column(6).Width, 24);
        worksheet.Column(10).Width = Math.Max(worksheet.Column(10).Width, 18);
        worksheet.Column(11).Width = Math.Max(worksheet.Column(11).Width, 22);
    }

    /// <summary>
    /// Carries data from BuildRows to WriteSheet. 缴费截止日期 and 专利名称 feed only the helper columns 10
    /// and 11, and a null 统一社会信用代码 is written as an empty cell.
    /// </summary>
    public sealed class BatchPaymentRow
    {
        public string 申请号 { get; set; } = string.Empty;
        public string 业务类型 { get; set; } = string.Empty;
        public string 票据抬头 { get; set; } = string.Empty;
        public string? 统一社会信用代码 { get; set; }
        public string 费用种类 { get; set; } = string.Empty;
        public decimal 金额 { get; set; }
        public string 备注 { get; set; } = string.Empty;
        public DateTime 缴费截止日期 { get; set; }
        public string 专利名称 { get; set; } = string.Empty;
    }
}
