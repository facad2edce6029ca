/*
 * Plain data holder for one row of the unpaid-annuity grid; it has no logic and only carries
 * values set by the code that builds it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using CnPatentManager.Models;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views;

/// <summary>
/// 「应缴年费」的展示行。
/// 必须是具名类型，SfDataGrid 不能枚举没有具名类型的匿名对象。
/// 恢复费为 null 表示该次未产生。
/// </summary>
public class UnpaidAnnuityDisplay
{
    public string 申请号 { get; set; } = string.Empty;
    public DateTime 申请日 { get; set; }
    public int 年度 { get; set; }
    public decimal 年费 { get; set; }
    public decimal 滞纳金 { get; set; }
    public decimal? 恢复费 { get; set; }
    public DateTime 到期日 { get; set; }
    public int 剩余天数 { get; set; }
    public bool 是否逾期 { get; set; }
    public string 缴费人 { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 when the code that builds the row does not set it.
    /// </summary>
    public int 缴费人序号 { get; set; } = 1;
    public string 缴费状态 { get; set; } = "待缴";
    public bool 是否标记缴费人 { get; set; }
    public string? CpqueryId { get; set; }
}
