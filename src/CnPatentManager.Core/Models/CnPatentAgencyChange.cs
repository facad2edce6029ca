namespace CnPatentManager.Models;

/// <summary>
/// 专利代理机构变更记录（CnPatentAgencyChange）
/// 存储代理机构的变更信息和每次变更相关全部代理师
/// </summary>
public class CnPatentAgencyChange
{
    /// <summary>主键ID（自增）</summary>
    public int Id { get; set; }

    /// <summary>专利申请号 - 外键关联 cnPatentbibliography.申请号</summary>
    public string 申请号 { get; set; } = string.Empty;

    /// <summary>
    /// 变更次序 - 数字，用于查询最新代理机构和历史变更记录
    /// 数字越大发文越晚
    /// </summary>
    public int 变更次序 { get; set; }

    /// <summary>
    /// 变更日期 - 代理机构的变更日期（即案子进入该代理机构的日期）
    /// </summary>
    public DateTime? 变更日期 { get; set; }

    /// <summary>
    /// 代理机构 - 专利代理机构名称
    /// </summary>
    public string? 代理机构 { get; set; }

    /// <summary>
    /// 代理师明细列表
    /// 用于拆分数据库第一范式
    /// </summary>
    public ICollection<CnPatentAgencyChangeAgent> 代理师明细列表 { get; set; } = new List<CnPatentAgencyChangeAgent>();
}
