/*
 * Lists the agents/contacts of one agency, and sends add and edit to AgentEditWindow. Delete
 * happens directly after confirmation. The agency Id given to the constructor filters the query
 * and is passed to every edit dialog. After each change, LoadAgentsAsync opens a fresh scope,
 * reads that agency's agents ordered by name, and replaces the grid's ItemsSource.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Utilities;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views;

/// <summary>
/// 代理师/联系人列表窗口（《代理机构与代理师/联系人维护》—— 联系人列表）。
/// 显示某机构名下的代理师/联系人，支持 新增 / 编辑 / 删除。保存后 DialogResult = true。
/// </summary>
public partial class AgentListWindow : Window
{
    private readonly int _agencyId;
    private readonly string _agencyName;

    public AgentListWindow(int agencyId, string agencyName)
    {
        InitializeComponent();
        _agencyId = agencyId;
        _agencyName = agencyName;

        // The agency name appears both in the header text and in the window caption.
        TitleText.Text = $"机构：{agencyName} — 代理师 / 联系人";
        Title = $"维护代理师/联系人 — {agencyName}";

        // The first load waits for Loaded because the constructor cannot await.
        Loaded += AgentListWindow_Loaded;
        GridColumnAutoFitHelper.Attach(AgentDataGrid);
        GridHeaderHelper.ApplyAccessHeader(AgentDataGrid);

        AgentDataGrid.GridCopyOption = GridCopyOption.CopyData | GridCopyOption.CutData;
    }

    private async void AgentListWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAgentsAsync();
    }

    // ---------------------------------------------------------------
    // 加载（按所属机构，排序依 姓名）
    // ---------------------------------------------------------------
    private async Task LoadAgentsAsync()
    {
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

            // The query reads without tracking, because the rows are only displayed and the scope
            // ends after the query.
            var agents = await db.代理师主数据
                .AsNoTracking()
                .Where(a => a.代理机构Id == _agencyId)
                .OrderBy(a => a.姓名)
                .ToListAsync();

            AgentDataGrid.ItemsSource = agents;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载代理师/联系人失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------------------------------------------------------
    // 按钮事件
    // ---------------------------------------------------------------

    private async void AddAgent_Click(object sender, RoutedEventArgs e)
    {
        // Owner is this window itself, so the edit dialog stays modal over the list.
        var dlg = new AgentEditWindow(_agencyId) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            await LoadAgentsAsync();
        }
    }

    private async void EditAgent_Click(object sender, RoutedEventArgs e)
    {
        if (AgentDataGrid.SelectedItem is not CnAgencyAgent agent)
        {
            MessageBox.Show("请先在列表中选择要编辑的人员。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Passing _agencyId makes the edit dialog's duplicate-name check run within this agency.
        var dlg = new AgentEditWindow(_agencyId, agent.Id) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            await LoadAgentsAsync();
        }
    }

    private async void DeleteAgent_Click(object sender, RoutedEventArgs e)
    {
        if (AgentDataGrid.SelectedItem is not CnAgencyAgent agent)
        {
            MessageBox.Show("请先在列表中选择要删除的人员。", "提示",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The confirmation names the selected person, using the text from the grid row.
        var result = MessageBox.Show(
            $"确定删除“{agent.姓名}”吗？", "确认删除",
            MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            // The row is re-fetched by Id because grid items are untracked. If it has already been
            // deleted, FindAsync returns null and only the reload runs.
            var entity = await db.代理师主数据.FindAsync(agent.Id);
            if (entity != null)
            {
                db.代理师主数据.Remove(entity);
                await db.SaveChangesAsync();
            }
            // The reload runs whether or not a row was removed, so the grid matches the database
            // afterwards.
            await LoadAgentsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"删除失败：{ex.Message}", "错误",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadAgentsAsync();
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        GridSearchHelper.ShowSearch(AgentDataGrid);
    }
}
