namespace CnPatentManager.Models;

/// <summary>
/// PCT信息表（cnPatentPCT）
/// 存储PCT专利的相关国际申请信息，与基础信息表一对一关系
/// </summary>
public class CnPatentPct
{
    /// <summary>专利申请号，向上关联专利基础信息</summary>
    public string 申请号 { get; set; } = string.Empty;

    /// <summary>PCT国际申请号 - 如PCT/CN2024/097139</summary>
    public string? PCT国际申请号 { get; set; }

    /// <summary>PCT国际申请日 - 通知书中的"国际申请日"字段</summary>
    public DateTime? PCT国际申请日 { get; set; }

    /// <summary>PCT国际申请进入国家阶段日（当前专利申请日）</summary>
    public DateTime? PCT国际申请进入国家阶段日 { get; set; }

    // 导航属性：反向关联专利基础信息表
    public CnPatentBibliography? 专利 { get; set; }
}
