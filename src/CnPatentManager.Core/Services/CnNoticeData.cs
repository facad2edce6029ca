/*
 * Holds the fields that the extractors pull from official documents. Each extractor creates one,
 * fills what it matches and returns it, so scalars stay null when absent. Lists start empty, so
 * extractors can call Add and Contains without null checks. NoticeFeeItem pairs a fee item name
 * with its amount.
 */
namespace CnPatentManager.Services;

/// <summary>
/// 官方文件（通知书 / 专利证书 / 公布文本）的提取结果。
/// </summary>
public class CnNoticeData
{
    /// <summary>
    /// CnCertificateExtractor stores 13 characters with spaces and the dot removed.
    /// </summary>
    public string? 申请号 { get; set; }
    public string? 公开号 { get; set; }
    public DateTime? 公开日 { get; set; }
    /// <summary>
    /// CnCertificateExtractor stores the grant number with all whitespace removed.
    /// </summary>
    public string? 公告号 { get; set; }
    public DateTime? 公告日 { get; set; }
    public DateTime? 发文日 { get; set; }
    public string? 发文序号 { get; set; }
    public string? 通知书名称 { get; set; }
    public string? 通知书编码 { get; set; }
    public DateTime? 申请日 { get; set; }
    public string? 案件编号 { get; set; }
    public string? 事务所案号 { get; set; }
    public string? 发明创造名称 { get; set; }
    public DateTime? 截止日期 { get; set; }
    public int? 首年年度 { get; set; }
    public decimal? 年费 { get; set; }
    public decimal? 费减 { get; set; }
    public DateTime? 失效日 { get; set; }
    public DateTime? 延长后的期限 { get; set; }

    public string? 摘要 { get; set; }
    public string? 代理机构 { get; set; }
    public string? 地址 { get; set; }
    public string? 邮编 { get; set; }
    public string? 本国优先权 { get; set; }
    public string? 外国优先权 { get; set; }
    public string? IPC分类号 { get; set; }
    public string? PCT国际申请号 { get; set; }
    public DateTime? PCT国际申请日 { get; set; }
    public DateTime? PCT国际申请进入国家阶段日 { get; set; }
    public DateTime? 分案提交日 { get; set; }
    public decimal? 已缴费 { get; set; }
    public string? 专利类型 { get; set; }
    public string? 在后申请 { get; set; }
    public bool? 是否为避重放弃 { get; set; }
    public bool? 是否为主动放弃 { get; set; }

    /// <summary>
    /// Filled in first-seen order with exact duplicates dropped by CnCertificateExtractor.
    /// </summary>
    public List<string> 申请人 { get; set; } = new();
    public List<string> 发明人 { get; set; } = new();
    public List<NoticeFeeItem> 费用明细 { get; set; } = new();
    /// <summary>
    /// 专利证书中「申请日时」记载的原始申请人、发明人(设计人)。
    /// </summary>
    public List<string> 原始申请人 { get; set; } = new();
    /// <summary>
    /// Uses the same splitting and deduplication as 发明人.
    /// </summary>
    public List<string> 原始发明人 { get; set; } = new();
    public List<string> 代理师 { get; set; } = new();
}

/// <summary>费用明细项。</summary>
public class NoticeFeeItem
{
    /// <summary>费用项目名称。</summary>
    public string 项目名称 { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public decimal 金额 { get; set; }
}
