/*
 * Shows every inventor row, ordered by 申请号, then 变更次序, then 发明人序号, and reloads it after each
 * change. The constructor attaches the grid helpers under the key "Inventors", and the sort window
 * uses the same key. Deleting a row keeps each application's numbering continuous in two ways. It
 * renumbers the remaining 发明人序号 within the row's 变更次序. If that 变更次序 is now empty, it shifts each
 * later 变更次序 down by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;
using Syncfusion.UI.Xaml.Grid;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views;

public partial class InventorListView : UserControl
{
    public InventorListView()
    {
        InitializeComponent();
        Loaded += InventorListView_Loaded;
        GridColumnAutoFitHelper.Attach(InventorDataGrid);
        GridHeaderHelper.ApplyAccessHeader(InventorDataGrid);
        GridSortHelper.ApplySort(InventorDataGrid, "Inventors");
        InventorDataGrid.GridCopyOption = GridCopyOption.CopyData;
    }

    /// <summary>
    /// The handler is async void, so LoadDataAsync catches its own errors and shows them in a
    /// message box.
    /// </summary>
    private async void InventorListView_Loaded(object sender, RoutedEventArgs e) => await LoadDataAsync();

    private async Task LoadDataAsync()
    {
        try
        {
            // Each load uses its own scope and context, and AsNoTracking leaves the rows in the
            // grid detached.
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            var list = await db.发明人.AsNoTracking()
                .OrderBy(x => x.申请号).ThenBy(x => x.变更次序).ThenBy(x => x.发明人序号)
                .ToListAsync();
            InventorDataGrid.ItemsSource = list;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"加载发明人数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDataAsync();

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The selected row is a detached entity, so Remove attaches it to this new context and
        // marks it Deleted.
        if (InventorDataGrid.SelectedItem is not CnPatentInventor row)
        {
            MessageBox.Show("请先在列表中选择要删除的发明人。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"确定删除发明人 {row.发明人}（申请号 {row.申请号}，变更次序 {row.变更次序}，序号 {row.发明人序号}）吗？\n\n" + "删除后自动维护约束：\n· 该变更次序剩余发明人的序号从 1 重新连续编号；\n· 若该变更次序被删空，其后变更次序将整体前移，保持从 0 开始连续递增。", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
            // The key values are saved before the row is removed, for use in the follow-up
            // queries.
            var 申请号 = row.申请号;
            var order = row.变更次序;
            db.发明人.Remove(row);
            // This first save commits the delete, so the query below no longer returns the removed
            // row.
            await db.SaveChangesAsync();

            // 顺序科学约束：
            // 1) 该变更次序剩余发明人序号重新连续编号
            var 剩余 = await db.发明人.Where(x => x.申请号 == 申请号 && x.变更次序 == order).OrderBy(x => x.发明人序号).ToListAsync();
            // Example: remaining numbers 1 and 3 become 1 and 2.
            for (int i = 0; i < 剩余.Count; i++)
                剩余[i].发明人序号 = (byte)(i + 1);

            // 2) 若该变更次序为空，则该次序之后的所有变更次序整体前移（期望从 0 开始）
            if (剩余.Count == 0)
            {
                // Example: with orders 0, 1 and 2, emptying order 1 moves the rows in order 2 to
                // order 1.
                var 后续 = await db.发明人.Where(x => x.申请号 == 申请号 && x.变更次序 > order).ToListAsync();
                foreach (var x in 后续)
                    x.变更次序 -= 1;
            }

            // This second save writes the renumbering from the queried rows, which this context
            // tracks.
            await db.SaveChangesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        GridSearchHelper.ShowSearch(InventorDataGrid);
    }

    private void SortSetting_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is owned by the host window; the sort is applied only on OK with non-null
        // specs.
        var win = new GridSortSettingWindow(InventorDataGrid, "Inventors") { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true && win.SortSpecs != null)
            GridSortHelper.ApplySpecs(InventorDataGrid, "Inventors", win.SortSpecs);
    }

    private void DataGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        // Gives the grid keyboard focus when the pointer enters it, unless the grid already has
        // it.
        if (sender is SfDataGrid dg && !dg.IsFocused)
            dg.Focus();
    }
}
