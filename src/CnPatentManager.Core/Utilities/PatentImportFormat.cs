/*
 * Holds in one place the import template's headers, its column notes and the mapping from
 * spreadsheet column names to the standard field names in StandardColumns. TemplateHeaders and
 * ColumnDescriptions build a new array on each access, so a caller can modify the result without
 * affecting others. The descriptions are grouped, so one line can cover several columns, and they
 * do not line up by index with the headers. Normalize turns an incoming column name into a
 * standard name, and DisplayName turns a standard name into a label, returning it unchanged when
 * no label is defined.
 */
namespace CnPatentManager.Utilities;

/// <summary>
/// 标准化 Excel 导入格式定义（模板列、列说明、中文字段名、列名映射），
/// 集中到一处，便于模板与导入互相印证，也便于后续扩展列。
/// </summary>
public static class PatentImportFormat
{
    /// <summary>模板表头（按列顺序）。</summary>
    public static string[] TemplateHeaders => new[]
    {
        "申请号", "申请日", "公开号", "公开日", "公告号", "公告日",
        "专利名称", "申请人/权利人", "发明人/设计人", "首年年费年度", "末年年费年度", "费减比例",
        "接管首年", "接管末年", "CpqueryID", "案件状态", "是否监管", "备注",
    };

    /// <summary>各列填写说明。</summary>
    public static string[] ColumnDescriptions => new[]
    {
        "申请号（必填）：13 位申请号，可自动补校验位",
        "申请日（必填）：格式 yyyy-MM-dd",
        "公开号 / 公开日 / 公告号 / 公告日：按国知局公布信息填写",
        "专利名称：发明名称",
        "申请人/权利人：可多个，用分号（;）、顿号（、）、逗号或换行分隔；列名也支持“申请人/权利人/专利权人”",
        "发明人/设计人：可多个，分隔符同上；列名也支持“发明人/设计人/发明（设计）人”",
        "首年年费年度 / 末年年费年度：接管时的年费年度范围（整数）",
        "费减比例：1（无费减）/ 0.3（减70%）/ 0.15（减85%）",
        "接管首年 / 接管末年：接管年费年度范围",
        "CpqueryID：Cpquery 详情页链接或 ID（自动提取 ID）",
        "案件状态：国知局状态文字（列名也可写“状态”）",
        "是否监管：是/否 或 true/false",
        "备注：任意说明",
    };

    /// <summary>必填列（模板导出时用于高亮提示）。</summary>
    public static readonly string[] RequiredColumns = new[] { "申请号", "申请日" };

    /// <summary>标准表头集合。</summary>
    public static readonly string[] StandardColumns = new[]
    {
        "申请号", "申请日", "公开号", "公开日", "公告号", "公告日", "专利名称",
        "申请人权利人", "发明人列表", "摘要", "失效日", "代理机构", "代理师", "首年年费年度", "末年年费年度",
        "费减比例", "接管首年", "接管末年", "CpqueryId", "案件状态", "是否监管", "备注",
    };

    /// <summary>标准字段名 → 模板显示名（中文业务名）。</summary>
    public static string DisplayName(string standardName) => standardName switch
    {
        "申请人权利人" => "申请人 / 权利人",
        "发明人列表" => "发明人 / 设计人",
        "费减比例" => "费减比例（1 / 0.3 / 0.15）",
        "接管首年" => "接管首年",
        "接管末年" => "接管末年",
        "是否监管" => "是否监管（是/否/true/false）",
        "CpqueryId" => "CpqueryID（可粘贴完整链接）",
        "代理师" => "代理人 / 代理师",
        _ => standardName,
    };

    /// <summary>
    /// 列名映射：把管理表常见中文列名（及别名）归一化到标准属性名；忽略半角/全角空格。
    /// </summary>
    public static string Normalize(string columnName)
    {
        var s = (columnName ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("\u3000", string.Empty);
        // A name that is blank or made only of spaces returns empty before any matching.
        if (s.Length == 0) return string.Empty;

        // Matching is exact and case-sensitive, so "cpqueryid" comes back as is; full-width and
        // half-width parentheses are both listed. Template headers land on StandardColumns names:
        // "申请人/权利人" becomes "申请人权利人" and "CpqueryID" becomes "CpqueryId". "首年年费年度" matches no
        // alias and passes through the default branch unchanged.
        return s switch
        {
            "申请号" => "申请号",
            "申请日" => "申请日",
            "公开号" or "公开公告号" or "首次公开号" or "公开（公告）号" or "公开(公告)号" => "公开号",
            "公开日" or "公开公告日" or "首次公开日" or "公开（公告）日" or "公开(公告)日" => "公开日",
            "公告号" or "授权公告号" => "公告号",
            "公告日" or "授权公告日" => "公告日",
            "申请人" or "权利人" or "专利权人" or "当前权利人" or "申请人/权利人"
                or "申请人\\权利人" or "申请人权利人" => "申请人权利人",
            "发明人" or "设计人" or "发明人列表" or "发明（设计）人" or "发明(设计)人"
                or "发明人/设计人" or "发明人\\设计人" => "发明人列表",
            "发明名称" or "专利名称" or "标题(中文)" or "标题（中文）" or "标题" or "名称" => "专利名称",
            "发明摘要" or "摘要" or "摘要(中文)" or "摘要（中文）" => "摘要",
            "失效日" or "终止日" => "失效日",
            "代理机构" or "代理机构名称" => "代理机构",
            "代理人" or "代理师" => "代理师",
            "首年年度" or "首年年费" or "首年" => "首年年费年度",
            "末年年度" or "末年年费" or "末年" => "末年年费年度",
            "减缴比例" or "费减" => "费减比例",
            "链接ID" or "Cpquery" or "CpqueryID" or "Cpquery链接ID" => "CpqueryId",
            "案件状态" or "状态" => "案件状态",
            "是否监管" or "监管" => "是否监管",
            "备注" => "备注",
            _ => s, // 未识别的列：保留原名
        };
    }
}
