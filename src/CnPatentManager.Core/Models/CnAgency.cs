namespace CnPatentManager.Models;

/// <summary>
/// 代理机构表（cnAgency）
/// </summary>
public class CnAgency
{
    /// <summary>
    /// 主键ID（自增）
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// 代理机构名称
    /// </summary>
    public string 代理机构 { get; set; } = string.Empty;

    /// <summary>
    /// 专利代理机构名称（全称）
    /// </summary>
    public string? Agency { get; set; }

    /// <summary>
    /// 负责人姓名
    /// </summary>
    public string? 负责人 { get; set; }

    /// <summary>
    /// 机构代码
    /// </summary>
    public string? 机构代码 { get; set; }

    /// <summary>
    /// 联系地址
    /// </summary>
    public string? 地址 { get; set; }

    /// <summary>
    /// 统一社会信用代码
    /// </summary>
    public string? 统一社会信用代码 { get; set; }

    /// <summary>
    /// 缩写
    /// </summary>
    public string? 缩写 { get; set; }

    /// <summary>
    /// 银行账号
    /// </summary>
    public string? 银行账号 { get; set; }

    /// <summary>
    /// 开户行
    /// </summary>
    public string? 开户行 { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime 创建时间 { get; set; } = DateTime.Now;

    /// <summary>
    /// 备注
    /// </summary>
    public string? 备注 { get; set; }

    /// <summary>
    /// 该机构下的代理师列表（非数据库列，用于导航属性）
    /// </summary>
    public ICollection<CnAgencyAgent> 代理师列表 { get; set; } = new List<CnAgencyAgent>();
}
