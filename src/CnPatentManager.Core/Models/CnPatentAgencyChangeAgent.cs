namespace CnPatentManager.Models;

/// <summary>
/// 专利代理师变更明细（CnPatentAgencyChangeAgent）
/// 归属于代理机构变更记录（CnPatentAgencyChange）的下位，用于拆分数据库第一范式
/// </summary>
public class CnPatentAgencyChangeAgent
{
    /// <summary>主键ID</summary>
    public int Id { get; set; }

    /// <summary>专利申请号 - 归属于某件具体专利</summary>
    public string 申请号 { get; set; } = string.Empty;

    /// <summary>
    /// 变更次序 - 数字，用于归属到某一个代理机构名称
    /// 数字越大则发文越晚
    /// </summary>
    public int 变更次序 { get; set; }

    /// <summary>
    /// 代理师序号 - 此代理机构变更下的代理师序号
    /// 按填写顺序排序（1,2,3...）
    /// </summary>
    public int 代理师序号 { get; set; } = 1;

    /// <summary>代理师 - 该专利的代理师姓名</summary>
    public string 代理师 { get; set; } = string.Empty;

    /// <summary>导航属性 - 归属的代理机构变更记录（反向关联）</summary>
    public CnPatentAgencyChange? 变更组 { get; set; }
}
