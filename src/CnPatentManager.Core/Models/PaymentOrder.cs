namespace CnPatentManager.Models;

/// <summary>
/// 缴费订单实体（主表）
///
/// 属性命名遵循与Excel导出数据的列名一致原则
/// </summary>
public class PaymentOrder
{
    /// <summary>主键ID（自增）</summary>
    public int Id { get; set; }

    /// <summary>缴费订单号（唯一）← 对应导出的「订单号」列</summary>
    public string 订单号 { get; set; } = string.Empty;

    /// <summary>缴费人</summary>
    public string? 缴费人 { get; set; }

    /// <summary>用户类型：法人或其他组织/自然人/境外机构</summary>
    public string? 用户类型 { get; set; }

    /// <summary>订单交易号 ← 对应导出的「订单交易号」列</summary>
    public string? 订单交易号 { get; set; }

    /// <summary>缴费金额（单位：元）← 对应导出的「缴费金额」列</summary>
    public decimal 缴费金额 { get; set; }

    /// <summary>手机号码 ← 对应导出的「手机号码」列</summary>
    public string? 手机号 { get; set; }

    /// <summary>电子邮箱 ← 对应导出的「电子邮箱」列</summary>
    public string? 邮箱 { get; set; }

    /// <summary>缴费地区</summary>
    public string? 缴费地区 { get; set; }

    /// <summary>收款单位 ← 对应导出的「收款单位」列</summary>
    public string? 收款单位 { get; set; }

    /// <summary>支付方式 ← 对应导出的「支付方式」列</summary>
    public string? 支付方式 { get; set; }

    /// <summary>支付时间 ← 对应导出的「支付时间」列</summary>
    public DateTime? 支付时间 { get; set; }

    /// <summary>支付结果 ← 对应导出的「支付结果」列</summary>
    public string? 支付结果 { get; set; }

    /// <summary>备注</summary>
    public string? 备注 { get; set; }

    /// <summary>订单生成时间</summary>
    public DateTime 订单生成时间 { get; set; } = DateTime.Now;

    // ==================== 导航属性 ====================

    /// <summary>订单明细列表（1:N 关系）</summary>
    public ICollection<PaymentOrderDetail> 订单明细列表 { get; set; } = new List<PaymentOrderDetail>();
}

/// <summary>
/// 缴费订单明细实体
///
/// 属性命名遵循与Excel导出数据的列名一致原则
/// </summary>
public class PaymentOrderDetail
{
    /// <summary>主键ID（自增）</summary>
    public int Id { get; set; }

    // ==================== 对应Excel导出的列名 ====================

    /// <summary>明细序号 ← 对应导出的「序号」列</summary>
    public int 序号 { get; set; }

    /// <summary>上级缴费订单号</summary>
    public string 上级缴费订单号 { get; set; } = string.Empty;

    /// <summary>专利申请号 ← 对应导出的「专利申请号」列</summary>
    public string 申请号 { get; set; } = string.Empty;

    /// <summary>缴费类型（如：案件处理费；费用滞纳金；专利权年费） ← 对应导出的「缴费类型」列</summary>
    public string 费用种类 { get; set; } = string.Empty;

    /// <summary>票据抬头 ← 对应导出的「票据抬头」列</summary>
    public string? 票据抬头 { get; set; }

    /// <summary>统一社会信用代码 ← 对应导出的「统一社会信用代码」列</summary>
    public string? 统一社会信用代码 { get; set; }

    /// <summary>费用金额（单位：元） ← 对应导出的「费用金额（单位：元）」列</summary>
    public decimal 费用金额 { get; set; }

    // ==================== 导航属性 ====================

    /// <summary>反向关联：这条明细属于哪个订单</summary>
    public PaymentOrder? 订单 { get; set; }

    /// <summary>反向关联：这条明细属于哪个专利</summary>
    public CnPatentBibliography? 专利 { get; set; }
}
