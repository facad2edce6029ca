/*
 * Lets the user generate yearly annuity payment plans for one patent over a chosen year range. On
 * load it fills the patent list from the patent service and offers years 1 to 20. On save it
 * collects all input errors at once, confirms that the patent exists, and creates plans only for
 * years in the range that have no plan yet. All new plans share one fee-reduction ratio and one
 * remark, and each database step resolves its services from its own DI scope. Success sets IsAdded
 * and DialogResult to true, and cancel sets DialogResult to false.
 */
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager.Views;

/// <summary>
/// 新增缴费计划窗口
/// </summary>
public partial class AddAnnuityPlanWindow : Window
{
    /// <summary>
    /// 是否已成功添加
    /// </summary>
    public bool IsAdded { get; private set; }

    /// <summary>
    /// 构造函数
    /// </summary>
    public AddAnnuityPlanWindow()
    {
        InitializeComponent();
        // Data loads after the window is shown; a load error is reported in a message box and
        // leaves the remaining lists unfilled.
        Loaded += AddAnnuityPlanWindow_Loaded;
    }

    /// <summary>
    /// 窗口加载完成
    /// </summary>
    private async void AddAnnuityPlanWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await InitializeAsync();
    }

    /// <summary>
    /// 初始化页面数据
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();

            var patents = await patentService.GetAllPatentsAsync();
            // Each patent becomes an option that shows its number and title separated by two
            // spaces; a missing title is shown as empty.
            PatentComboBox.ItemsSource = patents
                .Select(p => new PatentOption
                {
                    申请号 = p.申请号,
                    专利名称 = p.专利名称 ?? string.Empty,
                    Display = $"{p.申请号}  {p.专利名称 ?? string.Empty}"
                })
                .ToList();
            PatentComboBox.DisplayMemberPath = "Display";

            // One list feeds both year boxes, and its leading empty string is a blank choice that
            // GetSelectedYear treats as no year.
            var years = new List<object> { string.Empty };
            years.AddRange(Enumerable.Range(1, 20).Cast<object>());

            PlanStartYearComboBox.ItemsSource = years;
            PlanEndYearComboBox.ItemsSource = years;
            // Matches the boxed 20 in the list by value, so the range ends at year 20 by default;
            // the start year gets no default here.
            PlanEndYearComboBox.SelectedItem = 20;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"初始化失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 保存按钮点击
    /// </summary>
    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var errors = new List<string>();

        // 专利可选择或手动输入；手动输入的申请号格式不正确时拦截
        var selectedOption = PatentComboBox.SelectedItem as PatentOption;
        // Typed text is used only when no list item is selected; if the formatter returns null, no
        // option is created and the error below is added.
        if (selectedOption == null)
        {
            // 没有从列表中选中专利：尝试把输入框里的手动申请号格式化成标准形式
            var typedNumber = CnPatentManager.Utilities.PatentNumberValidator.FormatApplicationNumber(
                PatentComboBox.Text?.Trim() ?? string.Empty);
            if (typedNumber != null)
            {
                // A typed number carries no title, and only the number is used later.
                selectedOption = new PatentOption { 申请号 = typedNumber };
            }
        }

        if (selectedOption == null)
        {
            errors.Add("• 请选择或输入要生成计划的专利申请号");
        }

        var startYear = GetSelectedYear(PlanStartYearComboBox);
        if (startYear == null)
        {
            errors.Add("• 请选择缴费起始年度");
        }

        var endYear = GetSelectedYear(PlanEndYearComboBox);
        if (endYear == null)
        {
            errors.Add("• 请选择缴费结束年度");
        }

        if (startYear != null && endYear != null && startYear.Value > endYear.Value)
        {
            errors.Add("• 缴费起始年度不能大于缴费结束年度");
        }

        // All problems are shown together, and nothing is saved until every check passes.
        if (errors.Count > 0)
        {
            MessageBox.Show($"请修正以下问题：\n\n{string.Join("\n", errors)}", "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            var feeReduction = GetFeeReductionRatio();
            var remark = string.IsNullOrWhiteSpace(RemarkTextBox.Text) ? null : RemarkTextBox.Text.Trim();

            using var scope = ((App)Application.Current).Services.CreateScope();
            var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();
            var annuityService = scope.ServiceProvider.GetRequiredService<IAnnuityService>();

            // Typed numbers are not in the loaded list, so the patent's existence is checked
            // against the database before any plan is built.
            if (await patentService.GetPatentByNumberAsync(selectedOption!.申请号) == null)
            {
                MessageBox.Show($"专利 {selectedOption.申请号} 不存在，请先添加专利。", "错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 按专利自动生成年度缴费计划（仅生成范围内尚不存在的年度）
            var existingYears = (await annuityService.GetAnnuityYearPlansByPatentAsync(selectedOption.申请号))
                .Select(p => p.年度)
                .ToHashSet();
            var plans = new List<CnPatentManager.Models.AnnuityYearPlan>();
            // Example: with start 1, end 5 and plans already present for years 2 and 3, plans are
            // built for years 1, 4 and 5.
            for (int year = startYear!.Value; year <= endYear!.Value; year++)
            {
                if (!existingYears.Contains(year))
                {
                    plans.Add(new CnPatentManager.Models.AnnuityYearPlan
                    {
                        申请号 = selectedOption!.申请号,
                        年度 = year,
                        是否应缴 = true,
                        费减 = feeReduction,
                        备注 = remark
                    });
                }
            }

            if (plans.Count == 0)
            {
                MessageBox.Show("所选年度范围内的计划均已存在，无需重复生成。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Continuing the example: 5 - 1 + 1 - 3 = 2 skipped years; existing plans outside the
            // range are never counted.
            var skippedCount = (endYear!.Value - startYear!.Value + 1) - plans.Count;

            // All plans are written in one call; a false result keeps the window open so the user
            // can try again.
            if (await annuityService.AddAnnuityYearPlansAsync(plans))
            {
                var message = $"已为专利 {selectedOption!.申请号} 生成 {plans.Count} 条年度缴费计划";
                if (skippedCount > 0)
                {
                    message += $"\n（其中 {skippedCount} 个年度已存在，已跳过）";
                }
                message += "\n\n可在“缴费年度管理”页按年度调整费减比例或标记跳过。";

                IsAdded = true;
                MessageBox.Show(message, "生成成功", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show("生成缴费计划失败，请稍后重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"生成缴费计划失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 取消按钮点击
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 获取选中的年度
    /// </summary>
    private int? GetSelectedYear(ComboBox comboBox)
    {
        // Returns a year only for an int item or a string that parses; the blank entry and any
        // other item give null.
        if (comboBox.SelectedItem == null)
            return null;

        if (comboBox.SelectedItem is int year)
            return year;

        if (comboBox.SelectedItem is string stringValue && int.TryParse(stringValue, out var parsed))
            return parsed;

        return null;
    }

    /// <summary>
    /// 获取选中的费减比例
    /// </summary>
    private decimal GetFeeReductionRatio()
    {
        // The selected item's Tag is parsed with the current culture; with no selection or an
        // unparsable Tag, the method falls back to the ratio below.
        if (FeeReductionComboBox.SelectedItem is ComboBoxItem selectedItem)
        {
            var tag = selectedItem.Tag as string;
            if (tag != null && decimal.TryParse(tag, out var ratio))
                return ratio;
        }

        return 1.0m; // 默认全额缴费
    }

    /// <summary>
    /// 专利选项
    /// </summary>
    private class PatentOption
    {
        /// <summary>
        /// 申请号
        /// </summary>
        public string 申请号 { get; set; } = string.Empty;

        /// <summary>
        /// 专利名称
        /// </summary>
        public string 专利名称 { get; set; } = string.Empty;

        /// <summary>
        /// 显示文本
        /// </summary>
        public string Display { get; set; } = string.Empty;
    }
}
