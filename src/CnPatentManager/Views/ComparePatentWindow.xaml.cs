using System.Windows;
using CnPatentManager.Models;

namespace CnPatentManager.Views;

/// <summary>已存在专利的更新方式：取消；用 PDF 覆盖库中字段；仅把 PDF 数据补到库中为空的字段。</summary>
public enum PatentUpdateStrategy { 取消, 用PDF覆盖, 仅补空缺 }

/// <summary>添加专利时申请号已存在：逐项对比库中现有数据与 PDF 提取数据，选择更新方式。</summary>
public partial class ComparePatentWindow : Window
{
    /// <summary>
    /// Stays 取消 unless Overwrite or FillEmpty is clicked, so closing the window any other way
    /// leaves the caller with 取消.
    /// </summary>
    public PatentUpdateStrategy SelectedStrategy { get; private set; } = PatentUpdateStrategy.取消;

    public ComparePatentWindow(CnPatentBibliography existing,
        DateTime? 申请日, string? 专利名称, string? 公开号, DateTime? 公开日, string? 公告号, DateTime? 公告日,
        string? 通知书名称, string? 新状态, string? 状态说明, List<string> 申请人, List<string> 发明人)
    {
        InitializeComponent();
        HintText.Text = $"专利 {existing.申请号} 已在库中。" + (通知书名称 == null ? "" : $"文件：{通知书名称}。") + $"状态：{状态说明}";

        // Only the latest change round (highest 变更次序) is compared. DefaultIfEmpty makes Max return
        // 0 for an empty list instead of throwing.
        int 末次申请人 = existing.申请人列表.Select(a => a.变更次序).DefaultIfEmpty().Max();
        int 末次发明人 = existing.发明人列表.Select(i => (int)i.变更次序).DefaultIfEmpty().Max();
        var rows = new (string 字段, string? 现有, string? PDF)[]
        {
            ("申请日", FormatDate(existing.申请日 == default ? null : existing.申请日), FormatDate(申请日)),
            ("专利名称", existing.专利名称, 专利名称),
            ("公开号", existing.公开号, 公开号),
            ("公开日", FormatDate(existing.公开日), FormatDate(公开日)),
            ("公告号", existing.公告号, 公告号),
            ("公告日", FormatDate(existing.公告日), FormatDate(公告日)),
            ("案件状态", existing.案件状态, 新状态 ?? existing.案件状态),
            ("申请人", string.Join("、", existing.申请人列表.Where(a => a.变更次序 == 末次申请人).OrderBy(a => a.申请人序号).Select(a => a.申请人)), string.Join("、", 申请人)),
            ("发明人", string.Join("、", existing.发明人列表.Where(i => i.变更次序 == 末次发明人).OrderBy(i => i.发明人序号).Select(i => i.发明人)), string.Join("、", 发明人)),
        };
        CompareDataGrid.ItemsSource = rows.Select(r => new
        {
            r.字段,
            库中现有 = r.现有,
            PDF提取 = r.PDF,
            差异 = (r.现有 ?? "") != (r.PDF ?? "") ? "≠" : "",
        }).ToList();
    }

    private static string? FormatDate(DateTime? date) => date?.ToString("yyyy-MM-dd");

    private void Overwrite_Click(object sender, RoutedEventArgs e) => Choose(PatentUpdateStrategy.用PDF覆盖);

    private void FillEmpty_Click(object sender, RoutedEventArgs e) => Choose(PatentUpdateStrategy.仅补空缺);

    private void Choose(PatentUpdateStrategy strategy)
    {
        SelectedStrategy = strategy;
        DialogResult = true;
        Close();
    }
}
