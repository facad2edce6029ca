namespace CnPatentManager.Models;

/// <summary>
/// 专利申请人变更记录（cnPatentApplicant）
/// 记录专利申请人的变更历史，变更待确认时 变更次序=0
/// </summary>
public class CnPatentApplicant
{
    /// <summary>主键ID（自增）</summary>
    public int Id { get; set; }

    /// <summary>专利申请号 - 外键关联 cnPatentbibliography.申请号</summary>
    public string 申请号 { get; set; } = string.Empty;

    /// <summary>
    /// 变更次序 - 申请人的变更顺序
    /// 申请时为1，每次变更递增；变更待确认时为0
    /// 注意：取最新申请人需按 变更次序 DESC 排序，而非 申请人序号
    /// </summary>
    public int 变更次序 { get; set; }

    /// <summary>
    /// 申请人序号 - 同一申请人种类的序号（最大为3）
    /// 比如只有1个个人申请人则为1，如果有2个个人申请人则分别定义为1和2
    /// 企业1或者个人1、个人2、个人3
    /// </summary>
    public int 申请人序号 { get; set; } = 1;

    /// <summary>申请人名称（个人则按知识产权局规则拼接如：张三(510104******1234)）</summary>
    public string 申请人 { get; set; } = string.Empty;

    /// <summary>
    /// 变更日期 - 申请人具体变更登记日
    /// 申请时以申请日为变更日（专利申请文件寄出日=申请日）
    /// 变更待确认时为空
    /// </summary>
    public DateTime? 变更日期 { get; set; }

    /// <summary>
    /// 费减 - 当年不同文件对同一件专利有不同发文费减额度
    /// 以针对该专利发文给申请人的非0最小费减为准
    /// 默认为1（不能减免100%）
    /// </summary>
    public decimal 费减 { get; set; } = 1;

    /// <summary>
    /// 是否监管 - 默认为1，当为0时是指申请人未通过实审或授权，后续不进行费减操作
    /// 需手工进行费用答复汇总
    /// </summary>
    public bool 是否监管 { get; set; } = true;

    /// <summary>
    /// 是否为缴费人 - 是否为该专利的缴费人
    /// 1-是，0-否
    /// </summary>
    public bool 是否为缴费人 { get; set; }

    /// <summary>备注 - 变更事由如PCT指定..</summary>
    public string? 备注 { get; set; }

    /// <summary>创建时间</summary>
    public DateTime 创建时间 { get; set; } = DateTime.Now;

    // 导航属性
    /// <summary>向上关联专利信息</summary>
    public CnPatentBibliography? 专利 { get; set; }
}
