/*
 * Lists every annuity year plan in a Syncfusion grid and writes user changes back to the database,
 * using a fresh dependency-injection scope and PatentDbContext for each operation. LoadDataAsync
 * is the shared refresh path. It gets plans from IAnnuityService, derives a display payment status
 * from abandonment flags and two paid-year views, binds the grid and reselects a remembered row.
 * First-year checkbox saves reload the grid afterwards, and cell edits reload after a rejected fee
 * value or a failed save. The _loadingPlans flag keeps checkbox events raised during rebinding
 * from being saved.
 */
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.Grid;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CnPatentManager.Views;

public partial class AnnuityListView : UserControl
{
    /// <summary>
    /// True from binding new plans until the dispatcher reaches Loaded priority; while it is set,
    /// checkbox events are ignored.
    /// </summary>
    private bool _loadingPlans;
    /// <summary>
    /// Id of the plan to select and scroll to on the next LoadDataAsync, which clears it.
    /// </summary>
    private int? _restorePlanId;
    /// <summary>
    /// Choices for the 费减 combo column: Value is the stored factor and Label is the displayed text.
    /// The edit handler accepts exactly these five values.
    /// </summary>
    private static readonly FeeReductionOption[] FeeReductionOptions =
    {
        new FeeReductionOption { Value = 1m, Label = "无费减（100%）" },
        new FeeReductionOption { Value = 0.3m, Label = "减70%（缴30%）" },
        new FeeReductionOption { Value = 0.15m, Label = "减85%（缴15%）" },
        new FeeReductionOption { Value = 0.85m, Label = "0.85" },
        new FeeReductionOption { Value = 0.7m, Label = "0.7" }
    };
    /// <summary>
    /// Choices for the 缴费状态 combo column; 放弃, which LoadDataAsync assigns to abandoned patents, is
    /// not among them.
    /// </summary>
    private static readonly string[] PaymentStatusOptions = { "待缴", "缺收据", "已缴", "跳过", "不存在" };

    public AnnuityListView()
    {
        InitializeComponent();
        Loaded += AnnuityListView_Loaded;
        GridColumnAutoFitHelper.Attach(AnnuityDataGrid);
        AnnuityDataGrid.CanMaintainScrollPosition = true;
        GridHeaderHelper.ApplyAccessHeader(AnnuityDataGrid);
        // The "Annuities" key is the same one SortSetting_Click passes, so both work on one sort
        // setting.
        GridSortHelper.ApplySort(AnnuityDataGrid, "Annuities");
        // The column is looked up by MappingName; if it is missing or not a combo column, no list
        // is assigned.
        if (AnnuityDataGrid.Columns.FirstOrDefault(c => c.MappingName == "缴费状态") is GridComboBoxColumn paymentColumn)
            paymentColumn.ItemsSource = PaymentStatusOptions;
    }

    private async void FirstYear_Checked(object sender, RoutedEventArgs e)
    {
        await HandleFirstYearChangedAsync(sender, e);
    }

    private async void FirstYear_Unchecked(object sender, RoutedEventArgs e)
    {
        await HandleFirstYearChangedAsync(sender, e);
    }

    private async Task HandleFirstYearChangedAsync(object sender, RoutedEventArgs e)
    {
        // Ignore events raised while LoadDataAsync rebinds rows, since saving here would start yet
        // another reload.
        if (_loadingPlans)
            return;

        // The plan is the checkbox's DataContext, that is, the row's bound AnnuityYearPlan.
        if (sender is not CheckBox checkBox || checkBox.DataContext is not AnnuityYearPlan plan)
            return;

        try
        {
            await SaveFirstYearSelectionAsync(plan);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存首年标记失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 勾选首年时保证同专利唯一首年：同申请号下取消其他年度的首年标记，然后保存并刷新。
    /// </summary>
    private async Task SaveFirstYearSelectionAsync(AnnuityYearPlan plan)
    {
        using var scope = ((App)Application.Current).Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
        // Only when checking: other years of the same 申请号 lose the mark (set to null, not false).
        // For example, checking year 3 while year 1 is marked clears year 1 first, so this path
        // leaves at most one first year per patent.
        if (plan.是否首年 == true)
        {
            var others = await db.年度计划
                .Where(p => p.申请号 == plan.申请号 && p.年度 != plan.年度 && p.是否首年 == true)
                .ToListAsync();
            foreach (var p in others)
                p.是否首年 = null;
            await db.SaveChangesAsync();
        }
        // The plan's own row is then updated with whatever the binding put in plan.是否首年;
        // unchecking takes only this step.
        var entity = await db.年度计划.FindAsync(plan.Id);
        if (entity != null)
        {
            entity.是否首年 = plan.是否首年;
            await db.SaveChangesAsync();
        }
        // Remember the row so the reload reselects and scrolls to it.
        _restorePlanId = plan.Id;
        await LoadDataAsync();
    }

    private async void AnnuityListView_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            // Plans come from the service; the scope's PatentDbContext is used only for the status
            // lookups below.
            var plans = await scope.ServiceProvider.GetRequiredService<IAnnuityService>().GetAllAnnuityYearPlansAsync();
            try
            {
                var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
                var abandonedList = await db.专利著录项
                    .AsNoTracking()
                    .Where(p => p.是否放弃)
                    .Select(p => p.申请号)
                    .ToListAsync();
                var abandonedSet = abandonedList.ToHashSet();
                var paidKeysList = await db.已缴费年度视图
                    .AsNoTracking()
                    .Select(v => v.申请号 + "|" + v.年度)
                    .ToListAsync();
                var paidKeys = paidKeysList.ToHashSet();
                var orderedKeysList = await db.订单已缴年度视图
                    .AsNoTracking()
                    .Select(v => v.申请号 + "|" + v.年度)
                    .ToListAsync();
                var orderedKeys = orderedKeysList.ToHashSet();

                foreach (var p in plans)
                {
                    var key = p.申请号 + "|" + p.年度;
                    // Abandonment overrides any stored status. Otherwise a stored status is kept,
                    // and only an empty one is derived: the paid view gives 已缴, then the order
                    // view gives 缺收据, else 待缴. These changes are in memory only.
                    if (abandonedSet.Contains(p.申请号))
                        p.缴费状态 = "放弃";
                    else if (string.IsNullOrEmpty(p.缴费状态))
                    {
                        if (paidKeys.Contains(key))
                            p.缴费状态 = "已缴";
                        else if (orderedKeys.Contains(key))
                            p.缴费状态 = "缺收据";
                        else
                            p.缴费状态 = "待缴";
                    }
                }
            }
            catch
            {
                // 若放弃查询或视图问题导致失败，仍显示列表，缴费状态为库中原值
            }

            // Combo settings are reapplied on each load; SelectedValuePath makes the cell store
            // the decimal Value in plan.费减.
            if (AnnuityDataGrid.Columns.FirstOrDefault(c => c.MappingName == "费减") is GridComboBoxColumn feeReductionColumn)
            {
                feeReductionColumn.ItemsSource = FeeReductionOptions;
                feeReductionColumn.SelectedValuePath = "Value";
                feeReductionColumn.DisplayMemberPath = "Label";
            }
            AnnuityDataGrid.ItemsSource = plans;
            // Set after ItemsSource is assigned and cleared by a Loaded-priority dispatcher
            // callback, so it covers checkbox events from the newly bound rows.
            _loadingPlans = true;
            Dispatcher.BeginInvoke(new Action(() => _loadingPlans = false),
                System.Windows.Threading.DispatcherPriority.Loaded);
            if (_restorePlanId is int restoreId)
            {
                for (var i = 0; i < plans.Count; i++)
                {
                    if (plans[i].Id == restoreId)
                    {
                        AnnuityDataGrid.SelectedItem = plans[i];
                        // 按表格显示顺序（含排序）定位行
                        var shownIndex = AnnuityDataGrid.View.Records.ToList().FindIndex(r => r.Data == plans[i]);
                        AnnuityDataGrid.ScrollInView(new Syncfusion.UI.Xaml.ScrollAxis.RowColumnIndex(shownIndex + 1, 0));
                        break;
                    }
                }
                // Cleared even when the id is no longer in the list.
                _restorePlanId = null;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载缴费年度计划失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void AddPlan_Click(object sender, RoutedEventArgs e)
    {
        var wnd = new AddAnnuityPlanWindow { Owner = Window.GetWindow(this) };
        // Reload only when the dialog is confirmed and reports that a plan was added.
        if (wnd.ShowDialog() == true && wnd.IsAdded)
        {
            await LoadDataAsync();
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private async void AnnuityDataGrid_CurrentCellEndEdit(object? sender, CurrentCellEndEditEventArgs e)
    {
        try
        {
            // The event's row index counts non-record rows such as the header, so it is translated
            // to a record index and rejected if out of range.
            var recordIndex = GridIndexResolver.ResolveToRecordIndex(AnnuityDataGrid, e.RowColumnIndex.RowIndex);
            if (recordIndex < 0 || recordIndex >= AnnuityDataGrid.View.Records.Count)
                return;
            if (AnnuityDataGrid.View.Records[recordIndex].Data is not AnnuityYearPlan plan)
                return;

            var columnIndex = e.RowColumnIndex.ColumnIndex;
            // A fee outside the five allowed factors is rejected, and the reload discards the
            // edited value; a null fee passes.
            if (columnIndex >= 0 &&
                AnnuityDataGrid.Columns.Count > columnIndex &&
                AnnuityDataGrid.Columns[columnIndex].MappingName == "费减" &&
                plan.费减 is { } fee &&
                fee is not (1m or 0.85m or 0.7m or 0.3m or 0.15m))
            {
                MessageBox.Show("费减比例只能是 1（无费减）、0.3（减70%）或 0.15（减85%）。", "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
                await LoadDataAsync();
                return;
            }

            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            var editedColumn = columnIndex >= 0 && AnnuityDataGrid.Columns.Count > columnIndex
                ? AnnuityDataGrid.Columns[columnIndex]
                : null;
            var entity = await db.年度计划.FindAsync(plan.Id);
            if (entity != null)
            {
                // Only the three editable columns are copied onto the freshly loaded entity; edits
                // to any other column return without saving.
                switch (editedColumn?.MappingName)
                {
                    case "缴费状态":
                        entity.缴费状态 = plan.缴费状态;
                        break;
                    case "费减":
                        entity.费减 = plan.费减;
                        break;
                    case "备注":
                        entity.备注 = plan.备注;
                        break;
                    default:
                        return;
                }
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // Reload so the grid shows database values instead of the unsaved edit.
            await LoadDataAsync();
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        GridSearchHelper.ShowSearch(AnnuityDataGrid);
    }

    private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Gives the grid keyboard focus when the mouse enters it, unless it already has focus.
        if (sender is SfDataGrid grid && !grid.IsFocused)
            grid.Focus();
    }

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        // Sort specs are applied under the constructor's "Annuities" key only when the dialog is
        // confirmed and returns specs.
        var dlg = new GridSortSettingWindow(AnnuityDataGrid, "Annuities") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true && dlg.SortSpecs != null)
            GridSortHelper.ApplySpecs(AnnuityDataGrid, "Annuities", dlg.SortSpecs);
    }
}

