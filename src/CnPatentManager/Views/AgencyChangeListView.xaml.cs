/*
 * A WPF control that shows agency-change records from PatentDbContext in a Syncfusion grid,
 * flattening each record's 代理师明细列表 into one display string per row. The grid reloads on Loaded, on
 * Refresh, after an add or edit dialog returns true, and after a delete. Each database operation
 * opens its own DI scope, so no context outlives one handler. Deleting a record also renumbers
 * 变更次序 for its 申请号 so the values run 0, 1, 2… without gaps.
 */
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views
{
    public partial class AgencyChangeListView : UserControl
    {
        public AgencyChangeListView()
        {
            InitializeComponent();
            Loaded += AgencyChangeListView_Loaded;
            GridColumnAutoFitHelper.Attach(AgencyChangeDataGrid);
            GridHeaderHelper.ApplyAccessHeader(AgencyChangeDataGrid);
            // The "AgencyChanges" key must match the key passed in SortSetting_Click so saved sort
            // settings and the settings window refer to the same grid.
            GridSortHelper.ApplySort(AgencyChangeDataGrid, "AgencyChanges");
            AgencyChangeDataGrid.GridCopyOption = GridCopyOption.CopyData;
        }

        /// <summary>
        /// This is an async void handler, but LoadDataAsync catches its own exceptions, so none
        /// escape to the dispatcher.
        /// </summary>
        private async void AgencyChangeListView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// Reads every change record, maps each to an AgencyChangeRow and replaces ItemsSource with
        /// a new list. On failure a message box is shown and the grid keeps its previous rows.
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                using (var scope = ((App)Application.Current).Services.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

                    // AsNoTracking is used because the rows are only displayed. Include is
                    // required, or the agent join below would see an empty list. The ordering
                    // groups rows by 申请号, then by 变更次序.
                    var changes = await db.代理机构变更
                        .AsNoTracking()
                        .Include(c => c.代理师明细列表)
                        .OrderBy(c => c.申请号)
                        .ThenBy(c => c.变更次序)
                        .ToListAsync();

                    // A null 代理机构 becomes an empty string. Agents are joined with "、" in 代理师序号
                    // order: agents B with 序号 2 and A with 序号 1 give "A、B", and no agents give an
                    // empty string.
                    var rows = changes.Select(c => new AgencyChangeRow
                    {
                        Id = c.Id,
                        申请号 = c.申请号,
                        变更次序 = c.变更次序,
                        变更日期 = c.变更日期,
                        代理机构 = c.代理机构 ?? string.Empty,
                        代理师 = string.Join("、", c.代理师明细列表
                            .OrderBy(a => a.代理师序号)
                            .Select(a => a.代理师))
                    }).ToList();

                    AgencyChangeDataGrid.ItemsSource = rows;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载代理机构/代理师数据失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async void AddChange_Click(object sender, RoutedEventArgs e)
        {
            var win = new AgencyChangeEditWindow();
            win.Owner = Window.GetWindow(this);
            if (win.ShowDialog() == true)
            {
                await LoadDataAsync();
            }
        }

        private async void EditChange_Click(object sender, RoutedEventArgs e)
        {
            // Edit needs a selected row. Its Id and 申请号 are passed to the edit window.
            if (!(AgencyChangeDataGrid.SelectedItem is AgencyChangeRow row))
            {
                MessageBox.Show("请先在列表中选择要编辑的变更记录。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var win = new AgencyChangeEditWindow(row.Id, row.申请号);
            win.Owner = Window.GetWindow(this);
            if (win.ShowDialog() == true)
            {
                await LoadDataAsync();
            }
        }

        private async void DeleteChange_Click(object sender, RoutedEventArgs e)
        {
            if (!(AgencyChangeDataGrid.SelectedItem is AgencyChangeRow row))
            {
                MessageBox.Show("请先在列表中选择要删除的变更记录。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var confirm = MessageBox.Show(
                $"确定删除该变更记录吗？\n\n申请号：{row.申请号}\n变更次序：{row.变更次序}\n" +
                $"代理机构：{(string.IsNullOrEmpty(row.代理机构) ? "（无代理）" : row.代理机构)}\n" +
                $"代理师：{(string.IsNullOrEmpty(row.代理师) ? "（无）" : row.代理师)}\n\n" +
                "删除后该申请号的变更次序将自动重排（从 0 连续递增）。\n若删除的是最新一条，该专利的当前代理状态将回退到上一条快照。",
                "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                using (var scope = ((App)Application.Current).Services.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

                    // The entity is tracked, with its details included, so Remove can delete them
                    // in the same save.
                    var entity = await db.代理机构变更
                        .Include(c => c.代理师明细列表)
                        .FirstOrDefaultAsync(c => c.Id == row.Id);
                    // The record can be missing if it was deleted after the grid was last loaded.
                    if (entity == null)
                    {
                        MessageBox.Show("未找到该变更记录，可能已被删除。", "提示",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The 申请号 is captured before removal because the renumbering query below needs
                    // it.
                    var appNumber = entity.申请号;

                    // 显式级联：EF 会同时删除代理师明细
                    db.代理机构变更.Remove(entity);
                    await db.SaveChangesAsync();

                    // 重排变更次序，保证 0 连续递增；
                    // 变更次序是代理师明细的关联键，不能原地修改：需移位的行删去后按新次序重新添加
                    var remaining = await db.代理机构变更
                        .Include(c => c.代理师明细列表)
                        .Where(c => c.申请号 == appNumber)
                        .OrderBy(c => c.变更次序)
                        .ToListAsync();
                    // This is a worked example. After deleting 次序 1 from 0, 1, 2, 3, the remaining
                    // records are 0, 2, 3 at indexes 0, 1, 2. The records with 2 and 3 differ from
                    // their index, so both move and record 0 stays. Because the list is sorted,
                    // every record after the first gap moves.
                    var moved = remaining.Where((c, i) => c.变更次序 != i).ToList();
                    db.代理机构变更.RemoveRange(moved);
                    // Old rows are deleted and saved before any re-add, so the new rows never
                    // share a key with an existing row.
                    await db.SaveChangesAsync();
                    foreach (var c in moved)
                    {
                        // The record's position in remaining becomes its new 变更次序.
                        int i = remaining.IndexOf(c);
                        // Id is not copied. Each agent row is rebuilt with the new 变更次序 so it
                        // stays linked to its parent.
                        db.代理机构变更.Add(new CnPatentAgencyChange
                        {
                            申请号 = c.申请号, 变更次序 = i, 变更日期 = c.变更日期, 代理机构 = c.代理机构,
                            代理师明细列表 = c.代理师明细列表.Select(a => new CnPatentAgencyChangeAgent
                                { 申请号 = a.申请号, 变更次序 = i, 代理师序号 = a.代理师序号, 代理师 = a.代理师 }).ToList()
                        });
                    }
                    await db.SaveChangesAsync();

                    // Reloads the grid from a fresh scope so it shows the renumbered 次序.
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            GridSearchHelper.ShowSearch(AgencyChangeDataGrid);
        }

        private void SortSetting_Click(object sender, RoutedEventArgs e)
        {
            var win = new GridSortSettingWindow(AgencyChangeDataGrid, "AgencyChanges") { Owner = Window.GetWindow(this) };
            // Sort specs are applied only when the dialog is confirmed and actually returns specs.
            if (win.ShowDialog() == true && win.SortSpecs != null)
            {
                GridSortHelper.ApplySpecs(AgencyChangeDataGrid, "AgencyChanges", win.SortSpecs);
            }
        }

        /// <summary>
        /// 行内显示用 ViewModel：把 CnPatentAgencyChange 及其代理师明细预拼接为单行字符串，
        /// 便于 Grid 单列展示。
        /// </summary>
        private sealed class AgencyChangeRow
        {
            /// <summary>
            /// The Id is the key that edit and delete use to find the stored record.
            /// </summary>
            public int Id { get; set; }

            public string 申请号 { get; set; } = string.Empty;

            public int 变更次序 { get; set; }

            public DateTime? 变更日期 { get; set; }

            public string 代理机构 { get; set; } = string.Empty;

            public string 代理师 { get; set; } = string.Empty;
        }

        private void DataGrid_MouseEnter(object sender, MouseEventArgs e)
        {
            // Gives the grid focus when the mouse enters, so keyboard and copy commands reach it
            // without a click first.
            if (sender is SfDataGrid dataGrid && !dataGrid.IsFocused)
            {
                dataGrid.Focus();
            }
        }
    }
}
