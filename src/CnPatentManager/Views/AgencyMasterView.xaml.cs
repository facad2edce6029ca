/*
 * Shows agency master records, each with its agents loaded, in a grid, and sends add, edit, delete
 * and agent-maintenance actions to modal dialogs. Every database action opens its own DI scope to
 * get a PatentDbContext, so no context lives between calls. After a dialog returns true, or after
 * a delete, LoadAgenciesAsync queries again and replaces the grid's ItemsSource with the new list.
 * The grid helpers are attached in the constructor, and the first load waits until the control's
 * Loaded event.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views;

/// <summary>
/// 《代理机构与代理师/联系人维护》：
/// 提供机构增删改与其下代理师/联系人的维护入口。
/// </summary>
public partial class AgencyMasterView : UserControl
{
    public AgencyMasterView()
    {
        InitializeComponent();
        // A constructor cannot await, so the first query runs from the Loaded handler instead.
        Loaded += AgencyMasterView_Loaded;
        Utilities.GridColumnAutoFitHelper.Attach(AgencyDataGrid);
        Utilities.DetailsViewFrameHelper.Attach(AgencyDataGrid);
        Utilities.GridHeaderHelper.ApplyAccessHeader(AgencyDataGrid);
        // The key "AgencyMaster" is passed again to the sort settings dialog and to ApplySpecs, so
        // all three calls address the same sort setting.
        Utilities.GridSortHelper.ApplySort(AgencyDataGrid, "AgencyMaster");
        AgencyDataGrid.GridCopyOption = GridCopyOption.CopyData | GridCopyOption.CutData;
    }

    private async void AgencyMasterView_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAgenciesAsync();
    }

    private async Task LoadAgenciesAsync()
    {
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            // Rows are read without tracking because the scope is disposed as soon as the list is
            // built. Edits go through dialogs that load their own copy by Id. Include brings each
            // agency's 代理师列表 along with it.
            var agencies = await db.代理机构主数据
                .AsNoTracking()
                .Include(a => a.代理师列表)
                .OrderBy(a => a.代理机构)
                .ToListAsync();
            // The new list replaces the previous ItemsSource as a whole, so a reload always shows
            // the database state, not patched rows.
            AgencyDataGrid.ItemsSource = agencies;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载机构数据失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void AddAgency_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AgencyEditWindow { Owner = Window.GetWindow(this) };
        // ShowDialog blocks until the dialog closes. Only a true result triggers a reload;
        // cancelling leaves the grid as it is.
        if (dlg.ShowDialog() == true)
        {
            await LoadAgenciesAsync();
        }
    }

    private async void EditAgency_Click(object sender, RoutedEventArgs e)
    {
        // The type pattern rejects both "nothing selected" (null) and any non-CnAgency item.
        if (AgencyDataGrid.SelectedItem is not CnAgency agency)
        {
            MessageBox.Show("请先在列表中选择要编辑的机构。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only the Id is passed. The grid row is untracked, so the dialog fetches the record
        // itself.
        var dlg = new AgencyEditWindow(agency.Id) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            await LoadAgenciesAsync();
        }
    }

    private async void DeleteAgency_Click(object sender, RoutedEventArgs e)
    {
        if (AgencyDataGrid.SelectedItem is not CnAgency agency)
        {
            MessageBox.Show("请先在列表中选择要删除的机构。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"确定删除机构“{agency.代理机构}”吗？\n\n其名下代理师/联系人将一并删除。\n（专利案件的代理快照记录不受影响——它们保存的是名称文本。）",
            "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            // The record is fetched again in this scope so that Remove acts on a tracked entity.
            // If it is already gone, FindAsync returns null and only the reload runs.
            var entity = await db.代理机构主数据.FindAsync(agency.Id);
            if (entity != null)
            {
                db.代理机构主数据.Remove(entity);
                await db.SaveChangesAsync();
            }
            // The reload also runs when nothing was removed, so a row deleted elsewhere disappears
            // from the grid.
            await LoadAgenciesAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"删除失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void MaintainAgents_Click(object sender, RoutedEventArgs e)
    {
        if (AgencyDataGrid.SelectedItem is not CnAgency agency)
        {
            MessageBox.Show("请先在列表中选择机构，再维护其代理师/联系人。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The agency name is passed only for display in the list window's titles.
        var dlg = new AgentListWindow(agency.Id, agency.代理机构) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
        {
            await LoadAgenciesAsync();
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        Utilities.GridSearchHelper.ShowSearch(AgencyDataGrid);
    }

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new GridSortSettingWindow(AgencyDataGrid, "AgencyMaster")
        {
            Owner = Window.GetWindow(this)
        };
        // Sort specs are applied only when the dialog is confirmed and actually returns specs.
        if (dlg.ShowDialog() == true && dlg.SortSpecs != null)
        {
            Utilities.GridSortHelper.ApplySpecs(AgencyDataGrid, "AgencyMaster", dlg.SortSpecs);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAgenciesAsync();
    }

    private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Focusing on mouse-over lets keyboard input, such as copy shortcuts, reach the grid
        // without a prior click.
        if (sender is SfDataGrid grid && !grid.IsFocused)
        {
            grid.Focus();
        }
    }
}
