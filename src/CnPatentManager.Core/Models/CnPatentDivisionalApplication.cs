namespace CnPatentManager.Models;

/// <summary>
/// 分案申请表（cnPatentDivisionalApplication）
/// 存储分案申请的相关信息，与基础信息表一对一关系
/// </summary>
public class CnPatentDivisionalApplication
{
    /// <summary>专利申请号，向上关联专利基础信息</summary>
    public string 申请号 { get; set; } = string.Empty;

    /// <summary>分案提交日（当前申请日）</summary>
    public DateTime? 分案提交日 { get; set; }

    // 导航属性：反向关联专利基础信息表
    public CnPatentBibliography? 专利 { get; set; }
}
