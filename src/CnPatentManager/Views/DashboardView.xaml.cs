/*
 * Drives a dashboard panel that loads patent and annuity data for either every rights holder or a
 * single one chosen in a drop-down, then rebuilds counts, totals, bar rows and a monthly receipt
 * chart from it. On Loaded, the filter options are filled first and then LoadDashboardDataAsync
 * runs. That method resolves the chosen holder into a set of application numbers and passes the
 * same filtered lists to each block builder in turn. Every builder clears its panel and fills it
 * with rows made by BuildBarRow or similar code. Overlapping loads are resolved by a version
 * counter that is checked after every await, so only the newest load keeps writing to the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Services;
using CnPatentManager.Models;
using CnPatentManager.ViewModels;
using Syncfusion.UI.Xaml.Charts;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 仪表板视图 - 显示统计卡片、权利人筛选和年费趋势图
    /// </summary>
    public partial class DashboardView : UserControl
    {
        // 进程级缓存：本次进程内用户手动切换过的权利人筛选。
        // 生命周期与进程一致，重启应用后清空。
        private static string? _sessionSelectedApplicant;

        /// <summary>
        /// Holder chosen in this instance; null until the combo box first raises a selection, and
        /// "全部" means no filter.
        /// </summary>
        private string? _selectedApplicant;

        // 当前筛选范围内的申请号集合；null 表示「全部」（无需按权利人过滤，避免枚举大量申请号）
        private HashSet<string>? _scopeApplicationNumbers;

        // 当前范围内的专利件数，用于「专利生命周期状态」等区块显示
        private int _scopePatentCount;

        // 代码设置筛选下拉框选中项期间为 true，此时不由选择事件触发加载（由 Loaded 统一加载）
        private bool _settingScopeFilter;

        // 每次加载递增；等待返回后版本已变的旧加载不再写入结果
        private int _loadVersion;

        /// <summary>
        /// Receipts from the last trend load, already narrowed to the current scope.
        /// </summary>
        private List<AnnuityReceipt> _allReceipts = new List<AnnuityReceipt>();
        /// <summary>
        /// Patents from the last load after ApplyScope; LoadLifecycleDistribution reads this same
        /// list.
        /// </summary>
        private List<CnPatentBibliography> _allPatents = new List<CnPatentBibliography>();
        
        /// <summary>
        /// No data is loaded here; everything waits for Loaded, so named XAML elements exist before
        /// any load writes to them.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            Loaded += DashboardView_Loaded;
        }
        
        /// <summary>
        /// The order matters: the filter options must be set first so that _selectedApplicant holds
        /// the restored session choice before the dashboard load computes its scope.
        /// </summary>
        private async void DashboardView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadScopeFilterOptionsAsync();
            await LoadDashboardDataAsync();
        }
        
        /// <summary>
        /// Resolves the selected holder into the set of application numbers used by every block, or
        /// null for an unfiltered view.
        /// </summary>
        private async Task<HashSet<string>?> ComputeScopeAsync()
        {
            // null/空/「全部」视为不做权利人过滤
            if (string.IsNullOrEmpty(_selectedApplicant) || _selectedApplicant == "全部")
            {
                // Null is the "no filter" marker, and each ApplyScope and query below tests for
                // it, so the full lists never need to be matched against a large number set.
                return null;
            }

            // 用一次查询拿到该权利人名下的全部申请号集合。
            using var scope = ((App)Application.Current).Services.CreateScope();
            // A fresh scope gives this query its own DbContext, which is disposed when the method
            // returns.
            var ctx = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

            // Distinct is applied because an application with several rows for the same holder
            // would otherwise show up more than once.
            var scopeNumbers = await ctx.当前专利权利人视图
                .AsNoTracking()
                .Where(a => a.申请人 == _selectedApplicant)
                .Select(a => a.申请号)
                .Distinct()
                .ToListAsync();

            // Ordinal comparison means matching is exact and case-sensitive, so "CN..." and
            // "cn..." count as different numbers.
            return scopeNumbers.ToHashSet(StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns the input list itself when there is no filter, and a new filtered list
        /// otherwise.
        /// </summary>
        private List<CnPatentBibliography> ApplyScope(List<CnPatentBibliography> source)
        {
            if (_scopeApplicationNumbers == null) return source;
            return source.Where(p => _scopeApplicationNumbers.Contains(p.申请号)).ToList();
        }

        /// <summary>
        /// Same rule as the patent overload, matched on the unpaid annuity's application number.
        /// </summary>
        private List<VwUnpaidAnnuity> ApplyScope(List<VwUnpaidAnnuity> source)
        {
            if (_scopeApplicationNumbers == null) return source;
            return source.Where(a => _scopeApplicationNumbers.Contains(a.申请号)).ToList();
        }
        
        /// <summary>
        /// Full refresh of every block. It is called on Loaded, on a filter change and after a
        /// patent is added, and these calls may overlap because they come from async void handlers.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            // Taking a new version makes every earlier load that is still waiting stop at its next
            // check, so a slow "全部" load cannot overwrite a newer single-holder result.
            var version = ++_loadVersion;
            try
            {
                // The scope is stored only after the version check, because the block loaders read
                // _scopeApplicationNumbers directly and must not see a stale load's set.
                var scopeNumbers = await ComputeScopeAsync();
                // A newer load has started; leave its results alone.
                if (version != _loadVersion) return;
                _scopeApplicationNumbers = scopeNumbers;

                using var scope = ((App)Application.Current).Services.CreateScope();
                var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();
                var annuityService = scope.ServiceProvider.GetRequiredService<IAnnuityService>();

                // The service returns every patent and scoping happens in memory through
                // ApplyScope.
                var allPatents = await patentService.GetAllPatentsAsync();
                if (version != _loadVersion) return;
                // _scopePatentCount keeps this count for UpdateScopeHint, which runs at the end.
                _allPatents = ApplyScope(allPatents);
                _scopePatentCount = _allPatents.Count;
                TotalPatentsText.Text = _allPatents.Count.ToString();

                // The full filtered count is passed as the total, but BuildPatentTypeRows uses it
                // only for its empty check; percentages come from BuildPatentTypeData.
                BuildPatentTypeRows(BuildPatentTypeData(_allPatents), _allPatents.Count);

                // The unpaid list is filtered in memory too, so the headline count covers only the
                // current scope.
                var unpaidAnnuities = ApplyScope(await annuityService.GetUnpaidAnnuityAsync());
                if (version != _loadVersion) return;

                DueAnnuityText.Text = unpaidAnnuities.Count.ToString();

                var today = DateTime.Today;
                // Last day of the current month at midnight. On the 20th of a 30-day month this
                // covers the 20th through the 30th.
                var thisMonthEnd = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));

                // Annuities already past due are excluded here and counted as overdue below, so
                // the two figures never overlap.
                var dueThisMonth = unpaidAnnuities
                    .Where(a => a.到期日 >= today && a.到期日 <= thisMonthEnd).ToList();
                // Strictly before today, so an annuity due today counts as due this month and not
                // as overdue.
                var overdue = unpaidAnnuities
                    .Where(a => a.到期日 < today).ToList();

                ThisMonthText.Text = dueThisMonth.Count.ToString();
                OverdueText.Text = overdue.Count.ToString();

                // 待缴金额合计（年费+滞纳金+恢复费）
                var dueTotal = unpaidAnnuities.Sum(TotalDue);
                // Each amount uses TotalDue, so a missing restoration fee counts as zero.
                DueAnnuityAmountText.Text = $"合计 {Money(dueTotal)}（年费+滞纳金+恢复费）";
                ThisMonthAmountText.Text = $"合计 {Money(dueThisMonth.Sum(TotalDue))}";
                OverdueAmountText.Text = overdue.Count > 0
                    ? $"合计 {Money(overdue.Sum(TotalDue))}，需尽快处理"
                    : "无逾期，状态正常";

                // 分布区块
                LoadUpcomingDistribution(unpaidAnnuities);
                // Both builders run synchronously on the same unpaid list, so no version check is
                // needed between them.
                LoadAnnuityCalendar(unpaidAnnuities);
                LoadLifecycleDistribution(_allPatents);
                // Each async block reads _loadVersion at its start and also returns early by
                // itself when superseded; the checks here stop the following blocks from running.
                await LoadFeeReductionDistributionAsync();
                // Superseded while the plan query was running; the newer load redraws the rest.
                if (version != _loadVersion) return;
                await LoadGapAlertsAsync();
                if (version != _loadVersion) return;

                await LoadAnnuityTrendDataAsync();
                if (version != _loadVersion) return;

                UpdateScopeHint();
            }
            catch (Exception ex)
            {
                // Any failure ends the load at that point, so blocks that were already drawn keep
                // the new data and later ones keep whatever they last showed.
                MessageBox.Show($"加载仪表板数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 权利人筛选器右侧说明文字 + 年费趋势图标题补充
        /// </summary>
        private void UpdateScopeHint()
        {
            // Skipped while the hint element is not yet available.
            if (ScopeFilterHintText == null) return;

            // Both texts use the count saved by the same load, so the hint matches the patent
            // figure shown above it.
            ScopeFilterHintText.Text = _scopeApplicationNumbers == null
                ? $"全部数据 · 覆盖 {_scopePatentCount} 件专利"
                : $"已筛选「{_selectedApplicant}」· {_scopePatentCount} 件专利";

            TrendScopeHintText.Text = _scopeApplicationNumbers == null ? "全部" : $"已筛选：{_selectedApplicant}";
        }
        
        /// <summary>
        /// Groups patents by type and turns each group into a count, a one-decimal percentage and a
        /// combined label, largest group first.
        /// </summary>
        private static List<PatentTypeData> BuildPatentTypeData(List<CnPatentBibliography> patents)
        {
            // Numbers shorter than five characters are dropped here, so "未知" never appears as a
            // group, and these patents are also left out of the percentage base.
            var typeGroups = patents
                .Where(p => !string.IsNullOrEmpty(p.申请号) && p.申请号.Length >= 5)
                .GroupBy(p => GetPatentTypeStatic(p.申请号))
                .OrderByDescending(g => g.Count())
                .ToList();
            
            // The base covers only the grouped patents. With 8 invention and 2 design numbers, the
            // rows read 80.0% and 20.0%.
            var total = typeGroups.Sum(g => g.Count());
            
            return typeGroups.Select(g =>
            {
                var count = g.Count();
                // The zero check guards the division, although a non-empty group list always gives
                // a positive total.
                var percentage = total > 0 ? ((double)count / total * 100) : 0;
                var pctText = $"{percentage:F1}%";
                return new PatentTypeData
                {
                    PatentType = g.Key,
                    Count = count,
                    Percentage = pctText,
                    Label = $"{g.Key} {count}: {pctText}"
                };
            }).ToList();
        }
        
        /// <summary>
        /// Classifies an application number by its fifth character using the fixed table below; any
        /// character not listed falls into "其他".
        /// </summary>
        private static string GetPatentTypeStatic(string 申请号)
        {
            if (string.IsNullOrEmpty(申请号) || 申请号.Length < 5)
                return "未知";
            
            // Index 4 is safe here because shorter or empty numbers have already returned "未知".
            var typeChar = 申请号[4];
            
            return typeChar switch
            {
                '1' => "发明",
                '2' => "实用新型",
                '3' => "外观设计",
                '6' => "外观设计",
                '8' => "发明",
                '9' => "实用新型",
                _ => "其他"
            };
        }

        /// <summary>
        /// 从应用资源中查找画刷，找不到时使用备用颜色
        /// </summary>
        private static System.Windows.Media.Brush Res(string key, string fallbackHex)
        {
            // TryFindResource searches the application resources, so theme brushes are used
            // whenever they are defined.
            if (Application.Current?.TryFindResource(key) is System.Windows.Media.Brush brush)
                return brush;
            // The fallback text must be a colour string that ColorConverter can parse, or the
            // conversion throws. A new brush is created on every call.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        }

        /// <summary>
        /// 构建一行「标签 + 数值 + 比例条」
        /// </summary>
        private StackPanel BuildBarRow(string label, string value, System.Windows.Media.Brush valueBrush, double ratio, double rowMargin)
        {
            // Resolved on every call, so each row picks up the current theme resources.
            var muted = Res("TextSecondaryBrush", "#5B5B66");
            var rail = Res("SurfaceSunkenBrush", "#F2F2F4");

            var row = new StackPanel { Margin = new Thickness(0, 0, 0, rowMargin) };

            var line = new Grid();
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelText = new TextBlock { Text = label, FontSize = 13, Foreground = muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(labelText, 0);
            line.Children.Add(labelText);

            var valueText = new TextBlock { Text = value, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = valueBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(valueText, 1);
            line.Children.Add(valueText);

            var bar = new Border { Background = rail, CornerRadius = new CornerRadius(3), Height = 6, Margin = new Thickness(0, 7, 0, 0) };
            var barGrid = new Grid();
            // Clamps the ratio into 0..1, so callers may pass any quotient. A ratio of 1.3 draws a
            // full bar, and -0.2 draws an empty rail.
            var clamped = Math.Max(0, Math.Min(1, ratio));
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(clamped, GridUnitType.Star) });
            // The two star columns split the rail in the ratio given; a ratio of 0.25 gives 0.25*
            // to 0.75*, which is a quarter-filled bar. The remainder is kept just above zero so
            // its star value stays positive when the bar is full.
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - clamped, 0.0001), GridUnitType.Star) });

            // With a zero ratio no fill is added, so only the rail shows.
            if (clamped > 0)
            {
                var fill = new Border { Background = valueBrush, CornerRadius = new CornerRadius(3) };
                Grid.SetColumn(fill, 0);
                barGrid.Children.Add(fill);
            }

            bar.Child = barGrid;

            row.Children.Add(line);
            row.Children.Add(bar);
            return row;
        }

        /// <summary>
        /// Formats with no decimals and culture group separators under the current culture, so
        /// 1234.4 becomes "¥1,234".
        /// </summary>
        private static string Money(decimal amount) => $"¥{amount:N0}";

        /// <summary>
        /// Builds four bars counting unpaid annuities due from today up to each horizon. The
        /// windows are cumulative, so the 30-day items are also counted in every longer window.
        /// </summary>
        private void LoadUpcomingDistribution(List<VwUnpaidAnnuity> unpaidAnnuities)
        {
            UpcomingPanel.Children.Clear();
            var today = DateTime.Today;
            var danger = Res("DangerBrush", "#DC2626");
            var warning = Res("WarningBrush", "#D97706");
            var chart1 = Res("Chart1Brush", "#4D6BFE");
            var muted = Res("TextTertiaryBrush", "#8D8D99");

            // Each tuple holds the label, the number of days after today and the brush for that
            // bar.
            var buckets = new (string Label, int Days, System.Windows.Media.Brush Brush)[]
            {
                ("未来30天", 30, danger),
                ("未来3个月", 90, warning),
                ("未来6个月", 180, chart1),
                ("未来1年", 365, muted)
            };

            var counts = new int[buckets.Length];
            var amounts = new decimal[buckets.Length];
            for (int i = 0; i < buckets.Length; i++)
            {
                var endDate = today.AddDays(buckets[i].Days);
                // Every window starts at today, so overdue items are never counted in this block.
                var inBucket = unpaidAnnuities.Where(a => a.到期日 >= today && a.到期日 <= endDate).ToList();
                counts[i] = inBucket.Count;
                amounts[i] = inBucket.Sum(TotalDue);
            }

            // Because the windows only widen, the one-year count is the largest, and the other
            // bars are scaled against it. Taking at least 1 avoids dividing by zero when nothing
            // is due, which leaves every bar empty.
            var max = Math.Max(1, counts.Max());
            for (int i = 0; i < buckets.Length; i++)
            {
                UpcomingPanel.Children.Add(BuildBarRow(
                    $"{buckets[i].Label}　{Money(amounts[i])}",
                    $"{counts[i]} 件",
                    buckets[i].Brush,
                    counts[i] / (double)max,
                    rowMargin: 14));
            }
        }

        /// <summary>
        /// The sum used by every amount on this dashboard; a null restoration fee adds nothing.
        /// </summary>
        private static decimal TotalDue(VwUnpaidAnnuity a) => a.年费 + a.滞纳金 + (a.恢复费 ?? 0);

        /// <summary>
        /// Builds one row per month for the current month and the eleven after it, showing the
        /// amount and count of unpaid annuities due in each, with bars scaled by amount.
        /// </summary>
        private void LoadAnnuityCalendar(List<VwUnpaidAnnuity> unpaidAnnuities)
        {
            AnnuityCalendarPanel.Children.Clear();
            var today = DateTime.Today;
            // The first of the current month is the anchor for every monthly window and for the
            // three-month highlight.
            var first = new DateTime(today.Year, today.Month, 1);

            var months = new List<(DateTime Month, int Count, decimal Amount)>();
            for (int i = 0; i < 12; i++)
            {
                var m = first.AddMonths(i);
                // The last day of month m; AddMonths handles month lengths, so a February window
                // ends on the 28th or the 29th.
                var monthEnd = m.AddMonths(1).AddDays(-1);
                // 当月从今天起算（不含已逾期）
                var from = i == 0 ? today : m;
                var inMonth = unpaidAnnuities.Where(a => a.到期日 >= from && a.到期日 <= monthEnd).ToList();
                months.Add((m, inMonth.Count, inMonth.Sum(TotalDue)));
            }

            // Totals are summed from the twelve windows, so annuities due more than eleven months
            // ahead are not included.
            var totalAmount = months.Sum(m => m.Amount);
            var totalCount = months.Sum(m => m.Count);
            AnnuityCalendarTotalText.Text = totalCount > 0
                ? $"共 {totalCount} 笔，合计 {Money(totalAmount)}"
                : "未来 12 个月无应缴年费";

            // Bars are scaled by the month with the largest amount. If that month owes 12,000 and
            // another owes 3,000, the second bar is a quarter full. The floor of 1 avoids dividing
            // by zero.
            var max = Math.Max(1m, months.Max(m => m.Amount));
            var chart1 = Res("Chart1Brush", "#4D6BFE");
            var warning = Res("WarningBrush", "#D97706");
            foreach (var m in months)
            {
                // 未来 3 个月（且有年费）用醒目色
                bool near = m.Month < first.AddMonths(3);
                // Empty months use the muted brush; months with annuities in the current month and
                // the next two use the warning brush, and later ones the chart brush.
                var brush = m.Count == 0 ? Res("TextTertiaryBrush", "#8D8D99") : (near ? warning : chart1);
                AnnuityCalendarPanel.Children.Add(BuildBarRow(
                    $"{m.Month:yyyy-MM}",
                    m.Count == 0 ? "—" : $"{Money(m.Amount)}（{m.Count}）",
                    brush,
                    (double)(m.Amount / max),
                    rowMargin: 8));
            }
        }

        /// <summary>
        /// Counts patents in five fixed status categories and shows each one's count, its share of
        /// all patents and a bar scaled to the largest category.
        /// </summary>
        private void LoadLifecycleDistribution(List<CnPatentBibliography> patents)
        {
            LifecyclePanel.Children.Clear();
            var total = patents.Count;

            var categoryDefs = new (string Key, string Resource, string Fallback)[]
            {
                (PatentStatusCategory.当前有效, "SuccessBrush", "#0F7B0F"),
                (PatentStatusCategory.审查中, "Chart1Brush", "#4D6BFE"),
                (PatentStatusCategory.未公开, "TextSecondaryBrush", "#5A5A63"),
                (PatentStatusCategory.已失效, "WarningBrush", "#9D5D00"),
                (PatentStatusCategory.被驳回, "DangerBrush", "#C42B1C"),
            };

            var counts = new Dictionary<string, int>();
            foreach (var def in categoryDefs) counts[def.Key] = 0;

            foreach (var p in patents)
            {
                // A patent that is not yet published counts as 未公开 whatever its case status says,
                // so this check has to run before the status mapping.
                var cat = PatentStatusCategory.IsUnpublished(p.公开日, p.公告日)
                    ? PatentStatusCategory.未公开
                    : PatentStatusCategory.Map(p.案件状态);
                // Any category outside the five listed ones is counted as 审查中, so every patent
                // lands in exactly one bar and the counts add up to the total.
                if (counts.ContainsKey(cat)) counts[cat]++;
                else counts[PatentStatusCategory.审查中]++;
            }

            // Guards the percentage against division by zero when the scope is empty. With 10
            // patents, 6 of them 当前有效, the row reads "6 件 60.0%".
            var safeTotal = Math.Max(1, total);
            // Bars are relative to the largest category; with 6 and 3 patents, the second bar is
            // half as long as the first.
            var max = Math.Max(1, counts.Values.DefaultIfEmpty(0).Max());
            foreach (var def in categoryDefs)
            {
                var n = counts[def.Key];
                LifecyclePanel.Children.Add(BuildBarRow(
                    def.Key,
                    $"{n} 件　{(n * 100.0 / safeTotal):F1}%",
                    Res(def.Resource, def.Fallback),
                    n / (double)max,
                    rowMargin: 12));
            }

            PatentLifecycleHintText.Text = total == 0
                ? "管理中的专利"
                : $"当前有效 {counts[PatentStatusCategory.当前有效]} · 审查中 {counts[PatentStatusCategory.审查中]}";
        }

        /// <summary>
        /// Shows how many payable annual plan years fall into each fee-reduction band for the
        /// current scope, plus a hint that warns when no year has a reduction.
        /// </summary>
        private async Task LoadFeeReductionDistributionAsync()
        {
            // This method only reads the version and never increments it, so it gives way to any
            // load that starts while it is waiting.
            var version = _loadVersion;
            // The panel is cleared before the query, so a load that is superseded or finds no
            // plans leaves it empty.
            FeeReductionPanel.Children.Clear();
            using var scope = ((App)Application.Current).Services.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

            // All payable plans are loaded and scoping is done in memory afterwards, unlike the
            // gap alerts, which filter inside the database query.
            var plans = await ctx.年度计划.AsNoTracking().Where(p => p.是否应缴).ToListAsync();
            if (version != _loadVersion) return;
            if (_scopeApplicationNumbers != null)
                plans = plans.Where(p => _scopeApplicationNumbers.Contains(p.申请号)).ToList();

            var totalYears = plans.Count;
            // A value of 1.0 or more counts as no reduction.
            int full = plans.Count(p => p.费减 >= 1.0m);
            // Values above 0 up to and including 0.15 fall in the band shown as 减缴 85%; exactly
            // 0.15 is counted here.
            int minus85 = plans.Count(p => p.费减 > 0m && p.费减 <= 0.15m);
            // Values above 0.15 and below 1.0 fall in the band shown as 减缴 70%, such as 0.3. A
            // value of 0 or less fits none of the three bands but still counts in totalYears.
            int minus70 = plans.Count(p => p.费减 > 0.15m && p.费减 < 1.0m);

            if (totalYears == 0)
            {
                FeeReductionHintText.Text = _scopeApplicationNumbers == null
                    ? "尚未生成年度缴费计划。"
                    : "当前筛选范围内没有年度缴费计划。";
                return;
            }

            // Bars are scaled against the largest band, while the percentages use totalYears and
            // are rounded to whole numbers.
            var max = Math.Max(1, new[] { full, minus85, minus70 }.Max());
            var groups = new (string Label, int Value, string Resource, string Fallback)[]
            {
                ("无费减（全额）", full, "TextTertiaryBrush", "#87878F"),
                ("减缴 85%", minus85, "Chart1Brush", "#4D6BFE"),
                ("减缴 70%", minus70, "SuccessBrush", "#0F7B0F"),
            };
            foreach (var g in groups)
            {
                FeeReductionPanel.Children.Add(BuildBarRow(
                    g.Label,
                    $"{g.Value} 年度　{(g.Value * 100.0 / totalYears):F0}%",
                    Res(g.Resource, g.Fallback),
                    g.Value / (double)max,
                    rowMargin: 12));
            }

            var reduced = minus85 + minus70;
            // The two reduced bands are added together here. The warning text appears only when
            // neither band has any year, even if every year is at full fee.
            FeeReductionHintText.Text = reduced == 0
                ? "提示：没有任何年度标记费减。若确有减缴资格，请在「缴费年度」页补登记，否则会按全额缴费。"
                : $"共 {totalYears} 个应缴年度，其中 {reduced} 个已标费减（{minus85} 个减 85%、{minus70} 个减 70%）。";
        }

        /// <summary>
        /// Counts two kinds of payment problems for the current scope and shows a clickable button
        /// for each kind that has any records, or a single success line when both counts are zero.
        /// </summary>
        private async Task LoadGapAlertsAsync()
        {
            // Reads the version without incrementing it, like the other block loaders.
            var version = _loadVersion;
            GapAlertPanel.Children.Clear();
            using var scope = ((App)Application.Current).Services.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

            var missingQuery = ctx.缺少收据的缴费记录视图.AsNoTracking();
            var noticeQuery = ctx.通知书费用缴费状态视图.AsNoTracking()
                .Where(f => f.缴费状态 != null && f.缴费状态.Contains("缺少"));

            if (_scopeApplicationNumbers != null)
            {
                // The set is copied into a local so that both queries use the set that existed
                // when they were built. Contains on the set becomes an IN filter in the database
                // query.
                var scopeNumbers = _scopeApplicationNumbers;
                missingQuery = missingQuery.Where(v => scopeNumbers.Contains(v.申请号));
                noticeQuery = noticeQuery.Where(f => scopeNumbers.Contains(f.申请号));
            }

            // The counts run one after the other on the same context, which does not allow two
            // operations to run at the same time.
            var missing = await missingQuery.CountAsync();
            var notice = await noticeQuery.CountAsync();
            if (version != _loadVersion) return;

            var danger = Res("DangerBrush", "#C42B1C");
            var muted = Res("TextTertiaryBrush", "#87878F");

            // The success message appears only when both counts are zero.
            if (notice == 0 && missing == 0)
            {
                GapAlertPanel.Children.Add(new TextBlock
                {
                    Text = "未发现缴费缺口，且没有缺少收据的记录。",
                    FontSize = 13,
                    Foreground = Res("SuccessBrush", "#0F7B0F"),
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }

            // The notice-fee gap button is added first, so it appears above the missing-receipt
            // button.
            if (notice > 0)
            {
                GapAlertPanel.Children.Add(BuildGapButton(
                    $"缴费缺口 {notice} 条",
                    "缺少恢复权利请求费等，需人工确认",
                    danger,
                    "NoticeFees"));
            }
            if (missing > 0)
            {
                GapAlertPanel.Children.Add(BuildGapButton(
                    $"缺少收据 {missing} 条",
                    "已缴费但未匹配到电子收据",
                    muted,
                    "MissingReceipts"));
            }
        }

        /// <summary>
        /// Builds a two-line button whose Tag holds the navigation key that GapAlert_Click reads.
        /// </summary>
        private Button BuildGapButton(string title, string detail, System.Windows.Media.Brush brush, string targetTag)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = brush });
            content.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                Foreground = Res("TextTertiaryBrush", "#87878D"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });

            var btn = new Button
            {
                Content = content,
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Tag = targetTag,
                ToolTip = "点击前往对应列表处理"
            };
            // Gives the button its title as its accessible name, since its content is a panel and
            // not plain text.
            System.Windows.Automation.AutomationProperties.SetName(btn, title);
            // Every gap button shares one handler, which tells the buttons apart by their Tag.
            btn.Click += GapAlert_Click;
            return btn;
        }

        /// <summary>
        /// Navigates using the key stored in the clicked button's Tag. It does nothing if the
        /// sender is not a button, the Tag is not a string, or the window's DataContext is not a
        /// MainViewModel.
        /// </summary>
        private void GapAlert_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string key) return;
            // 通过所在窗口的 ViewModel 进行导航
            var vm = Window.GetWindow(this)?.DataContext as MainViewModel;
            vm?.NavigateTo(key);
        }

        /// <summary>
        /// Draws one row per patent type with its count, its percentage and a small bar; colours
        /// follow the order of the list, which is sorted by count.
        /// </summary>
        private void BuildPatentTypeRows(List<PatentTypeData> items, int total)
        {
            PatentTypePanel.Children.Clear();
            var rail = Res("SurfaceSunkenBrush", "#F2F2F4");
            var muted = Res("TextSecondaryBrush", "#5B5B66");
            var palette = new[]
            {
                Res("AccentBrush", "#4D6BFE"),
                Res("TextTertiaryBrush", "#8D8D99"),
                Res("WarningBrush", "#D97706"),
                Res("SuccessBrush", "#12A150"),
            };

            // An empty list or an empty scope shows a placeholder instead of rows.
            if (items.Count == 0 || total == 0)
            {
                PatentTypePanel.Children.Add(new TextBlock
                {
                    Text = "暂无数据",
                    FontSize = 13,
                    Foreground = muted,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                });
                return;
            }

            // pip 比例以最大类型为满格，便于一眼比较
            int max = Math.Max(1, items.Max(i => i.Count));

            // The palette repeats every four rows, so the largest type always gets the accent
            // brush.
            for (int idx = 0; idx < items.Count; idx++)
            {
                var item = items[idx];
                // A fifth type would take the accent brush again.
                var brush = palette[idx % palette.Length];
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };

                var line = new Grid();
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var nameText = new TextBlock { Text = item.PatentType, FontSize = 13, Foreground = muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(nameText, 0);
                line.Children.Add(nameText);

                var valueText = new TextBlock { Text = $"{item.Count} 件 · {item.Percentage}", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = brush, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(valueText, 1);
                line.Children.Add(valueText);

                var pip = new Border { Background = rail, CornerRadius = new CornerRadius(3), Height = 6, Margin = new Thickness(0, 8, 0, 0) };
                var pipGrid = new Grid();
                // Star widths are the raw counts; with a largest count of 50, a type with 20 gets
                // 20* against 30* and fills 40% of the bar.
                pipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(item.Count, GridUnitType.Star) });
                // For the largest type the second column is 0*, so its bar is full.
                pipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(max - item.Count, 0), GridUnitType.Star) });

                var fill = new Border { Background = brush, CornerRadius = new CornerRadius(3) };
                Grid.SetColumn(fill, 0);
                pipGrid.Children.Add(fill);

                pip.Child = pipGrid;

                row.Children.Add(line);
                row.Children.Add(pip);
                PatentTypePanel.Children.Add(row);
            }
        }
        
        /// <summary>
        /// Groups the scoped receipts by calendar month and binds the result to both chart series,
        /// giving receipts per month and amount per month.
        /// </summary>
        private async Task LoadAnnuityTrendDataAsync()
        {
            try
            {
                // Reads the version only, so a newer load that starts during the receipt query
                // makes this one skip writing to the chart.
                var version = _loadVersion;
                using var scope = ((App)Application.Current).Services.CreateScope();
                var receiptService = scope.ServiceProvider.GetRequiredService<IReceiptService>();

                var receipts = await receiptService.GetAllReceiptsAsync();
                if (version != _loadVersion) return;
                // Receipts are fetched in full and scoped in memory by application number, like
                // the patents.
                _allReceipts = _scopeApplicationNumbers == null
                    ? receipts
                    : receipts.Where(r => _scopeApplicationNumbers.Contains(r.申请号)).ToList();
                
                // The key is the first day of the receipt's payment month. Months with no receipts
                // produce no point, so the chart shows no data for those months.
                var monthlyData = _allReceipts
                    .GroupBy(r => new DateTime(r.缴费日期.Year, r.缴费日期.Month, 1))
                    .Select(g => new AnnuityTrendData
                    {
                        Month = g.Key,
                        Count = g.Count(),
                        Amount = g.Sum(r => r.总金额),
                        AmountInThousands = (double)(g.Sum(r => r.总金额) / 1000)
                    })
                    .OrderBy(d => d.Month)
                    .ToList();
                
                // Both series share the same list and each one reads its own field from the same
                // points.
                CountSeries.ItemsSource = monthlyData;
                AmountSeries.ItemsSource = monthlyData;
            }
            catch (Exception ex)
            {
                // Errors here are logged without a message box, so a failed chart leaves the other
                // blocks as they are.
                App.LogError("仪表板：加载年费趋势失败", ex);
            }
        }
        
        /// <summary>
        /// Fills the holder drop-down with "全部" followed by the distinct holder names in order,
        /// then restores this session's earlier choice if that holder still exists.
        /// </summary>
        private async Task LoadScopeFilterOptionsAsync()
        {
            try
            {
                using var scope = ((App)Application.Current).Services.CreateScope();
                var context = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
                
                var applicants = await context.当前专利权利人视图
                    .AsNoTracking()
                    .Select(a => a.申请人)
                    .Distinct()
                    .OrderBy(a => a)
                    .ToListAsync();
                
                var scopeOptions = new List<string> { "全部" };
                // Blank or whitespace-only names are dropped so they do not appear as options.
                scopeOptions.AddRange(applicants.Where(a => !string.IsNullOrWhiteSpace(a)));
                
                // While the flag is set, the selection handler records the selection but does not
                // start a load, because Loaded starts one right after this method returns.
                _settingScopeFilter = true;
                ScopeFilterComboBox.ItemsSource = scopeOptions;
                
                // A holder remembered from earlier in the session is restored only if it is still
                // listed; otherwise the view falls back to "全部".
                if (!string.IsNullOrEmpty(_sessionSelectedApplicant) && scopeOptions.Contains(_sessionSelectedApplicant))
                {
                    ScopeFilterComboBox.SelectedItem = _sessionSelectedApplicant;
                }
                else
                {
                    // Index 0 is always "全部", so the fallback clears the filter.
                    ScopeFilterComboBox.SelectedIndex = 0;
                }
                // The flag is cleared only after the selection is set, so the selection events it
                // raises are already handled by then.
                _settingScopeFilter = false;
            }
            catch (Exception ex)
            {
                App.LogError("仪表板：加载权利人列表失败", ex);
            }
        }
        
        /// <summary>
        /// Records the selection in both the instance field and the static session cache, then
        /// reloads the dashboard unless the code itself is setting the selection.
        /// </summary>
        private async void ScopeFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The selected item is null when the items are replaced or the selection is cleared;
            // these cases are ignored.
            if (ScopeFilterComboBox.SelectedItem is not string selected)
                return;
            
            // Picking the holder already in use starts no reload.
            if (selected == _selectedApplicant)
                return;
            
            _selectedApplicant = selected;
            _sessionSelectedApplicant = selected;
            // A selection made by the code has just updated _selectedApplicant, which the load
            // started from Loaded then uses.
            if (_settingScopeFilter) return;
            await LoadDashboardDataAsync();
        }
        
        /// <summary>
        /// Opens the add-patent dialog modally, owned by this control's window.
        /// </summary>
        private async void AddPatent_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AddPatentWindow
            {
                Owner = Window.GetWindow(this)
            };
            // Reloads only when the dialog returned true and reports that a patent was added, so
            // cancelling leaves the current data in place.
            if (dialog.ShowDialog() == true && dialog.IsAdded)
            {
                await LoadDashboardDataAsync();
            }
        }
        
        /// <summary>
        /// Navigates to the receipts page; nothing happens if the host window is not a MainWindow.
        /// </summary>
        private void AddReceipt_Click(object sender, RoutedEventArgs e)
        {
            (Window.GetWindow(this) as MainWindow)?.ViewModel.NavigateTo("Receipts");
        }
        
        /// <summary>
        /// Navigates to the unpaid annuity list when the host window and its view model are
        /// available.
        /// </summary>
        private void ViewUnpaidAnnuity_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow &&
                mainWindow.ViewModel is MainViewModel vm)
            {
                vm.NavigateTo("UnpaidAnnuity");
            }
        }
        
        /// <summary>
        /// Navigates to the price management page when the host window and its view model are
        /// available.
        /// </summary>
        private void ManagePrices_Click(object sender, RoutedEventArgs e)
        {
            if (Window.GetWindow(this) is MainWindow mainWindow &&
                mainWindow.ViewModel is MainViewModel vm)
            {
                vm.NavigateTo("Prices");
            }
        }
    }
}
