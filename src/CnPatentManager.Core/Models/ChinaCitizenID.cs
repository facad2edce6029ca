namespace CnPatentManager.Models;

/// <summary>
/// 中国大陆居民身份证基础信息表（ChinaCitizenID）
/// 姓名和身份证号是通过各个正式完整的通知书文件名称得出，而非注册姓名
/// </summary>
public class ChinaCitizenID
{
    /// <summary>主键ID（自增）</summary>
    public int Id { get; set; }

    /// <summary>姓名 - 以不同参与方文件中的姓名记录为准</summary>
    public string 姓名 { get; set; } = string.Empty;

    /// <summary>身份证号码 - 以不同参与方文件中的身份证号码记录为准</summary>
    public string 身份证号码 { get; set; } = string.Empty;

    /// <summary>出生日期 - 由身份证号码自动关联得到</summary>
    public DateTime? 出生日期 { get; set; }

    /// <summary>性别 - 由身份证号码自动关联得到</summary>
    public string? 性别 { get; set; }
}
