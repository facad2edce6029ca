/*
 * A WPF dialog that adds a manual agency-change record for a patent application number or edits an
 * existing one. Which constructor is used sets the mode: without an id it adds, with an id and
 * number it edits. On Loaded it either fills the combo box with all application numbers or loads
 * the record and its agent rows into the inputs. Save_Click validates the input and then either
 * hands off to AgencyDataService.AppendManualChangeAsync or rewrites the record and its agent
 * rows. Each handler opens its own service scope and context, so no tracked entity passes from
 * load to save.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 代理机构变更记录编辑窗口。
    /// 用于手动补录/修正「代理机构变更」表记录。
    /// 同一状态重复录入时会自动跳过，不产生重复记录；支持编辑已有记录。
    /// </summary>
    public partial class AgencyChangeEditWindow : Window
    {
        /// <summary>
        /// Null means add mode; both handlers branch on this value.
        /// </summary>
        private readonly int? _changeId;
        /// <summary>
        /// Set only in edit mode, and Save_Click prefers it over the combo box text.
        /// </summary>
        private readonly string? _fixed申请号;

        /// <summary>新增模式：选择/输入申请号。</summary>
        public AgencyChangeEditWindow()
        {
            InitializeComponent();
            Loaded += AgencyChangeEditWindow_Loaded;
        }

        /// <summary>编辑模式：申请号固定，加载已有记录并允许修改代理机构/代理师/变更日期。</summary>
        public AgencyChangeEditWindow(int changeId, string 申请号)
        {
            InitializeComponent();
            _changeId = changeId;
            _fixed申请号 = 申请号;
            Title = "编辑代理变更";
            Loaded += AgencyChangeEditWindow_Loaded;
        }

        private async void AgencyChangeEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The scope is disposed when the handler returns, taking the context with it.
                using var scope = ((App)Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

                if (_changeId.HasValue)
                {
                    // 编辑模式：申请号固定显示，加载已有记录（代理机构 + 代理师明细）
                    ApplicationNumberComboBox.Visibility = Visibility.Collapsed;
                    ApplicationNumberText.Visibility = Visibility.Visible;
                    ApplicationNumberText.Text = _fixed申请号 ?? string.Empty;

                    var change = await db.代理机构变更
                        .Include(c => c.代理师明细列表)
                        .FirstOrDefaultAsync(c => c.Id == _changeId.Value);
                    if (change == null)
                    {
                        ErrorText.Text = "未找到该变更记录，可能已被删除。";
                        return;
                    }

                    AgencyTextBox.Text = change.代理机构 ?? string.Empty;
                    // Ordering by 代理师序号 puts the first two agents into the two boxes. Any further
                    // agents are not shown, and saving rebuilds the rows from these two boxes
                    // only.
                    var agents = change.代理师明细列表
                        .OrderBy(a => a.代理师序号)
                        .Select(a => a.代理师)
                        .ToList();
                    if (agents.Count > 0) Agent1TextBox.Text = agents[0];
                    if (agents.Count > 1) Agent2TextBox.Text = agents[1];
                    // A null 变更日期 leaves the date picker empty.
                    ChangeDatePicker.SelectedDate = change.变更日期;
                }
                else
                {
                    // 新增模式：从专利著录项表加载申请号列表
                    var 申请号列表 = await db.专利著录项
                        .AsNoTracking()
                        .OrderBy(p => p.申请号)
                        .Select(p => p.申请号)
                        .ToListAsync();
                    ApplicationNumberComboBox.ItemsSource = 申请号列表;
                }
            }
            catch (Exception ex)
            {
                ErrorText.Text = "加载失败：" + ex.Message;
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;

            // 申请号：编辑模式固定；新增模式取输入/选中的申请号
            var 申请号 = (_fixed申请号 ?? ApplicationNumberComboBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(申请号))
            {
                ErrorText.Text = "请选择或输入申请号。";
                return;
            }

            var agency = AgencyTextBox.Text.Trim();
            // Blank boxes are skipped. For example, Agent1 empty and Agent2 set to "X" gives the
            // list ["X"], which is stored with 代理师序号 1.
            var agents = new List<string>();
            if (!string.IsNullOrWhiteSpace(Agent1TextBox.Text)) agents.Add(Agent1TextBox.Text.Trim());
            if (!string.IsNullOrWhiteSpace(Agent2TextBox.Text)) agents.Add(Agent2TextBox.Text.Trim());

            try
            {
                using var scope = ((App)Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

                if (!_changeId.HasValue)
                {
                    // 新增模式：校验申请号存在 → 追加变更记录
                    var exists = await db.专利著录项.AnyAsync(p => p.申请号 == 申请号);
                    // The number must already exist in 专利著录项 before a change can be attached to
                    // it.
                    if (!exists)
                    {
                        ErrorText.Text = $"申请号 {申请号} 不在专利表中，请先在“专利”页添加该专利。";
                        return;
                    }

                    // A false result means nothing new was recorded. The message below treats this
                    // as input identical to the latest snapshot.
                    var recorded = await CnPatentManager.Services.AgencyDataService.AppendManualChangeAsync(
                        db, 申请号, agency, agents, ChangeDatePicker.SelectedDate);
                    // Save runs whatever the result, so any changes the service staged are
                    // committed before the check.
                    await db.SaveChangesAsync();

                    if (!recorded)
                    {
                        MessageBox.Show("该状态与最新快照完全一致，未产生新的变更记录（重复录入自动忽略）。",
                                        "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Returning here leaves DialogResult unset, so the window stays open.
                        return;
                    }
                }
                else
                {
                    // 编辑模式：更新代理机构变更记录 + 其代理师明细
                    var change = await db.代理机构变更
                        .Include(c => c.代理师明细列表)
                        .FirstOrDefaultAsync(c => c.Id == _changeId.Value);
                    if (change == null)
                    {
                        ErrorText.Text = "未找到该变更记录，可能已被删除。";
                        return;
                    }

                    // 重建代理师明细（复合外键无法直接改序号，先删后增）
                    foreach (var agent in change.代理师明细列表.ToList())
                        db.代理师变更.Remove(agent);

                    // 代理机构为空时存 NULL
                    change.代理机构 = agency.Length > 0 ? agency : null;
                    change.变更日期 = ChangeDatePicker.SelectedDate;

                    // Sequence numbers restart at 1 in list order. Each row is keyed by the
                    // parent's 申请号 and 变更次序.
                    for (int i = 0; i < agents.Count; i++)
                    {
                        db.代理师变更.Add(new CnPatentAgencyChangeAgent
                        {
                            申请号 = change.申请号,
                            变更次序 = change.变更次序,
                            代理师序号 = i + 1,
                            代理师 = agents[i],
                        });
                    }

                    await db.SaveChangesAsync();
                }

                // Reached only after a successful save. A dialog shown with ShowDialog closes with
                // a true result.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                // Any failure in lookup or save is shown inline, and the window stays open for a
                // retry.
                ErrorText.Text = "保存失败：" + ex.Message;
            }
        }
    }
}
