/*
 * Edit dialog for one patent record, keyed by the application number passed to the constructor.
 * The constructor opens a dependency-injection scope whose PatentDbContext lives until the window
 * closes, so the entity loaded in the Loaded handler stays tracked until Save_Click writes the
 * form back onto it. Save_Click first runs ValidateInput and stops on any error; otherwise it
 * copies the fields, hands the split applicant, inventor and agent names to PatentPeopleUpdater
 * and AgencyDataService, then calls SaveChangesAsync once. DialogResult becomes true only after a
 * successful save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager.Views
{
    /// <summary>
    /// PatentEditWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PatentEditWindow : Window
    {
        /// <summary>
        /// Names typed into the applicant, inventor and agent boxes may be separated by ASCII or
        /// full-width semicolons and commas or the enumeration comma; loading joins names with the
        /// enumeration comma, so a loaded list splits back into the same names.
        /// </summary>
        private static readonly char[] NameSeparators = new[] { ';', '；', ',', '，', '、' };
        private readonly string _applicationNumber;
        /// <summary>
        /// Owns _db and is disposed in the Closed handler, so the context and the entity it tracks
        /// live exactly as long as the window.
        /// </summary>
        private readonly IServiceScope _scope;
        private readonly PatentDbContext _db;
        /// <summary>
        /// Null until the Loaded handler finds the record; Save_Click returns early while it is
        /// null.
        /// </summary>
        private CnPatentBibliography? _patent;

        public PatentEditWindow(string applicationNumber)
        {
            _applicationNumber = applicationNumber;
            InitializeComponent();
            _scope = ((App)Application.Current).Services.CreateScope();
            _db = _scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            Loaded += PatentEditWindow_Loaded;
            Closed += (_, _) => _scope.Dispose();
            // Both events refresh the abandon-date label, so it follows the check box at once
            // rather than only on save.
            IsAbandonedCheckBox.Checked += (_, _) => UpdateAbandonDateText();
            IsAbandonedCheckBox.Unchecked += (_, _) => UpdateAbandonDateText();
        }

        /// <summary>
        /// Being async void, an escaping exception would be rethrown on the dispatcher; the
        /// catch-all below shows and logs it instead, leaving the window open with whatever fields
        /// were already filled.
        /// </summary>
        private async void PatentEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The three child collections are included in this one query, so the people lists
                // and the plan grid below are read from memory.
                _patent = await _db.专利著录项
                    .Include(p => p.申请人列表)
                    .Include(p => p.发明人列表)
                    .Include(p => p.年度计划列表)
                    .FirstOrDefaultAsync(p => p.申请号 == _applicationNumber);

                if (_patent == null)
                {
                    MessageBox.Show($"未找到申请号为 {_applicationNumber} 的专利，可能已被删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    DialogResult = false;
                    Close();
                    return;
                }

                // 案件状态下拉（沿用当前数据库定义）
                var statuses = await _db.案件状态与排序码
                    .Where(s => s.案件状态 != null)
                    .OrderBy(s => s.排序码)
                    .Select(s => s.案件状态!)
                    .ToListAsync();
                // A stored status missing from the lookup table is put first, so SelectedItem can
                // still match it and the dropdown shows the current value.
                if (!string.IsNullOrEmpty(_patent.案件状态) && !statuses.Contains(_patent.案件状态))
                {
                    statuses.Insert(0, _patent.案件状态);
                }
                PatentStatusComboBox.ItemsSource = statuses;
                PatentStatusComboBox.SelectedItem = _patent.案件状态;

                // 标签 + 只读信息
                TitleText.Text = $"编辑专利 · {_applicationNumber}";
                SubTitleText.Text = string.IsNullOrWhiteSpace(_patent.专利名称)
                    ? "查看并修改该专利的全部信息，修改后点击“保存”。"
                    : _patent.专利名称;
                ApplicationNumberText.Text = _patent.申请号;
                PatentTypeText.Text = _patent.专利类型;

                // 可编辑项
                ApplicationDatePicker.SelectedDate = _patent.申请日 == default ? null : _patent.申请日;
                PatentNameTextBox.Text = _patent.专利名称 ?? string.Empty;
                CpqueryIdTextBox.Text = _patent.CpqueryId ?? string.Empty;
                PublicationNumberTextBox.Text = _patent.公开号 ?? string.Empty;
                PublicationDatePicker.SelectedDate = _patent.公开日;
                AnnouncementNumberTextBox.Text = _patent.公告号 ?? string.Empty;
                AnnouncementDatePicker.SelectedDate = _patent.公告日;
                ExpiryDatePicker.SelectedDate = _patent.失效日;
                OverdueDatePicker.SelectedDate = _patent.逾期日期;
                FirstYearTextBox.Text = _patent.首年年度?.ToString() ?? string.Empty;
                IsAbandonedCheckBox.IsChecked = _patent.是否放弃;
                // Setting IsChecked only raises Checked or Unchecked when the value changes, so
                // this call makes the label correct even when the box starts unchecked.
                UpdateAbandonDateText();
                PriorityTextBox.Text = _patent.优先权 ?? string.Empty;
                IpcTextBox.Text = _patent.IPC分类号 ?? string.Empty;
                AbstractTextBox.Text = _patent.摘要 ?? string.Empty;
                TimestampsText.Text = $"创建时间：{_patent.创建时间:yyyy-MM-dd HH:mm}    更新时间：{_patent.更新时间:yyyy-MM-dd HH:mm}";

                // 当前申请人 / 发明人（变更次序最大的一批）
                if (_patent.申请人列表.Count > 0)
                {
                    // Only the batch with the highest 变更次序 is shown, ordered by position; e.g.
                    // with batches 1 and 2, only the names in batch 2 appear, joined by the
                    // enumeration comma.
                    var maxOrder = _patent.申请人列表.Max(a => a.变更次序);
                    ApplicantsTextBox.Text = string.Join("、",
                        _patent.申请人列表.Where(a => a.变更次序 == maxOrder).OrderBy(a => a.申请人序号).Select(a => a.申请人));
                }
                if (_patent.发明人列表.Count > 0)
                {
                    var maxOrder = _patent.发明人列表.Max(v => v.变更次序);
                    InventorsTextBox.Text = string.Join("、",
                        _patent.发明人列表.Where(v => v.变更次序 == maxOrder).OrderBy(v => v.发明人序号).Select(v => v.发明人));
                }

                // 代理机构 / 代理人（取最新批次）
                var agency = await AgencyDataService.GetCurrentAsync(_db, _applicationNumber);
                // With no current agency record, both agency boxes stay empty.
                if (agency.HasValue)
                {
                    AgencyTextBox.Text = agency.Value.代理机构 ?? string.Empty;
                    AgentsTextBox.Text = string.Join("、", agency.Value.代理师);
                }

                // A sorted copy is bound, so the grid shows plans by year without reordering the
                // tracked collection.
                PlanDataGrid.ItemsSource = _patent.年度计划列表.OrderBy(p => p.年度).ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"加载专利失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                App.LogError("编辑专利加载失败", ex);
            }
        }

        /// <summary>放弃日期文本直接绑定勾选状态：未勾选时清空，勾选时显示日期（默认今天，已有原始日期则优先沿用）。</summary>
        private void UpdateAbandonDateText()
        {
            if (AbandonDateText == null)
            {
                return;
            }
            if (IsAbandonedCheckBox.IsChecked != true)
            {
                AbandonDateText.Text = string.Empty;
                return;
            }
            // Uses the stored abandon date when there is one, otherwise today.
            var day = _patent?.放弃日期 ?? DateTime.Today;
            AbandonDateText.Text = $"放弃日期：{day:yyyy-MM-dd}";
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = string.Empty;
            if (_patent == null)
            {
                return;
            }

            // 保存前逐项判断合法性
            var errors = ValidateInput();
            if (errors.Count > 0)
            {
                StatusText.Text = $"请修正：{string.Join("；", errors)}";
                return;
            }

            try
            {
                // 不可编辑项（专利类型等）保持原值不动
                _patent.申请日 = ApplicationDatePicker.SelectedDate!.Value;
                _patent.专利名称 = GetNullIfEmpty(PatentNameTextBox.Text);
                // A null selection keeps the existing status.
                _patent.案件状态 = PatentStatusComboBox.SelectedItem?.ToString() ?? _patent.案件状态;
                _patent.CpqueryId = CpqueryHelper.NormalizeId(CpqueryIdTextBox.Text);
                _patent.公开号 = GetNullIfEmpty(PublicationNumberTextBox.Text);
                _patent.公开日 = PublicationDatePicker.SelectedDate;
                _patent.公告号 = GetNullIfEmpty(AnnouncementNumberTextBox.Text);
                _patent.公告日 = AnnouncementDatePicker.SelectedDate;
                _patent.失效日 = ExpiryDatePicker.SelectedDate;
                _patent.逾期日期 = OverdueDatePicker.SelectedDate;
                var firstYearText = FirstYearTextBox.Text.Trim();
                // ValidateInput has already rejected non-empty text outside 1 to 20, so in
                // practice this only turns a blank box into null.
                _patent.首年年度 = int.TryParse(firstYearText, out var firstYear) && firstYear >= 1 ? firstYear : null;

                var isAbandoned = IsAbandonedCheckBox.IsChecked == true;
                if (isAbandoned && !_patent.是否放弃)
                {
                    // 新勾选才首次记录放弃日期（取今天）；
                    // 取消再勾选则保留既有的放弃日期。
                    _patent.是否放弃 = true;
                    _patent.放弃日期 = DateTime.Today;
                }
                else if (!isAbandoned && _patent.是否放弃)
                {
                    // Unticking clears both the flag and the recorded date, so ticking again later
                    // records a fresh date.
                    _patent.是否放弃 = false;
                    _patent.放弃日期 = null;
                }

                _patent.优先权 = GetNullIfEmpty(PriorityTextBox.Text);
                _patent.IPC分类号 = GetNullIfEmpty(IpcTextBox.Text);
                _patent.摘要 = GetNullIfEmpty(AbstractTextBox.Text);
                _patent.更新时间 = DateTime.Now;

                // Both helpers receive the window's _db, so whatever they change on it is tracked
                // alongside the edited fields when SaveChangesAsync runs.
                await PatentPeopleUpdater.UpdateAsync(_db, _applicationNumber,
                    SplitNames(ApplicantsTextBox.Text), SplitNames(InventorsTextBox.Text));
                await AgencyDataService.AppendManualChangeAsync(_db, _applicationNumber,
                    AgencyTextBox.Text, SplitNames(AgentsTextBox.Text), null);

                await _db.SaveChangesAsync();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the message shown so the user can correct and retry.
                StatusText.Text = $"保存失败：{ex.Message}";
                App.LogError("编辑专利保存失败", ex);
            }
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first; dates are compared via .Date,
        /// so the time of day is ignored.
        /// </summary>
        private List<string> ValidateInput()
        {
            var errors = new List<string>();
            var today = DateTime.Today;

            if (!ApplicationDatePicker.SelectedDate.HasValue)
            {
                errors.Add("申请日不能为空");
            }
            else if (ApplicationDatePicker.SelectedDate.Value.Date > today)
            {
                errors.Add("申请日不能晚于今天");
            }

            DateTime? applicationDate = ApplicationDatePicker.SelectedDate?.Date;
            var patentType = PatentTypeText.Text;

            if (PublicationDatePicker.SelectedDate.HasValue)
            {
                var publicationDate = PublicationDatePicker.SelectedDate.Value.Date;
                if (publicationDate > today)
                {
                    errors.Add("公开日不能晚于今天");
                }
                // The check is strict: a publication date on the same day as the application date
                // fails.
                if (applicationDate.HasValue && publicationDate <= applicationDate.Value)
                {
                    errors.Add("公开日应晚于申请日");
                }
            }

            if (AnnouncementDatePicker.SelectedDate.HasValue)
            {
                var announcementDate = AnnouncementDatePicker.SelectedDate.Value.Date;
                if (announcementDate > today)
                {
                    errors.Add("公告日不能晚于今天");
                }
                if (applicationDate.HasValue && announcementDate <= applicationDate.Value)
                {
                    errors.Add("公告日应晚于申请日");
                }
                // 一般情况公告日应晚于公开日（实用新型没有公开日，跳过这类检查）
                if (patentType == "发明" && PublicationDatePicker.SelectedDate.HasValue
                    && announcementDate <= PublicationDatePicker.SelectedDate.Value.Date)
                {
                    errors.Add("公告日应晚于公开日");
                }
            }

            var firstYearText = FirstYearTextBox.Text.Trim();
            if (firstYearText.Length > 0)
            {
                // E.g. "0", "21" or "3a" are rejected, while an empty box is allowed and later
                // stored as null.
                if (!int.TryParse(firstYearText, out var firstYear) || firstYear < 1 || firstYear > 20)
                {
                    errors.Add("首年年度应为 1-20 的整数（可留空）");
                }
            }

            return errors;
        }

        /// <summary>
        /// Splits, trims and drops empty and duplicate names while keeping first-seen order; e.g.
        /// "A；B, A" gives [A, B]. Null or whitespace text gives an empty list.
        /// </summary>
        private static List<string> SplitNames(string? text)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return list;
            }
            foreach (var part in text.Split(NameSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = part.Trim();
                if (name.Length > 0 && !list.Contains(name))
                {
                    list.Add(name);
                }
            }
            return list;
        }

        /// <summary>
        /// Blank input becomes null and other input is trimmed, so empty boxes store null rather
        /// than empty strings.
        /// </summary>
        private static string? GetNullIfEmpty(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Save_Click only writes to _patent after validation, so cancelling leaves the entity
        /// untouched, and it is dropped with the scope when the window closes.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
