/*
 * Lists rights holders in a grid and opens AddRightsHolderWindow to add or edit one. Each load and
 * each edit creates its own DI scope and resolves IRightsHolderService from it, so the view keeps
 * no service between calls. Editing loads the selected holder again by Id before opening the
 * editor. The list reloads after either dialog only when it returns true and reports IsAdded. Grid
 * helpers use the key "RightsHolders", which the sort dialog shares.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.UI.Xaml.Grid;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views
{
    public partial class RightsHolderListView : UserControl
    {
        public RightsHolderListView()
        {
            InitializeComponent();
            Loaded += RightsHolderListView_Loaded;
            GridColumnAutoFitHelper.Attach(CustomerDataGrid);
            DetailsViewFrameHelper.Attach(CustomerDataGrid);
            GridHeaderHelper.ApplyAccessHeader(CustomerDataGrid);
            GridSortHelper.ApplySort(CustomerDataGrid, "RightsHolders");
        }

        private async void RightsHolderListView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async System.Threading.Tasks.Task LoadDataAsync()
        {
            try
            {
                // The scope lives until the method returns, which is after GetAllAsync finishes
                // and its items are bound.
                using var scope = ((App)Application.Current).Services.CreateScope();
                var service = scope.ServiceProvider.GetRequiredService<IRightsHolderService>();
                var items = await service.GetAllAsync();
                CustomerDataGrid.ItemsSource = items;
            }
            catch (Exception ex)
            {
                // On failure, the grid keeps its previous items.
                MessageBox.Show($"加载权利人数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void AddRightsHolder_Click(object sender, RoutedEventArgs e)
        {
            // The constructor with no arguments opens the window in add mode.
            var addWindow = new AddRightsHolderWindow();
            addWindow.Owner = Window.GetWindow(this);
            if (addWindow.ShowDialog() == true && addWindow.IsAdded)
            {
                await LoadDataAsync();
            }
        }

        private async void EditRightsHolder_Click(object sender, RoutedEventArgs e)
        {
            // An edit needs a selected RightsHolder row; otherwise the user gets a prompt and
            // nothing else happens.
            if (CustomerDataGrid.SelectedItem is not RightsHolder holder)
            {
                MessageBox.Show("请先在列表中选择要编辑的权利人。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            using var scope = ((App)Application.Current).Services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IRightsHolderService>();
            // The record is fetched again by Id instead of using the grid row, and a null result
            // is reported as already deleted.
            var full = await service.GetByIdAsync(holder.Id);
            if (full == null)
            {
                MessageBox.Show("未找到该权利人，可能已被删除。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Passing the loaded record opens the same window in edit mode, and it reports a save
            // through the same IsAdded flag.
            var editWindow = new AddRightsHolderWindow(full);
            editWindow.Owner = Window.GetWindow(this);
            if (editWindow.ShowDialog() == true && editWindow.IsAdded)
            {
                // The reload creates its own scope while this method's scope is still open.
                await LoadDataAsync();
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            GridSearchHelper.ShowSearch(CustomerDataGrid);
        }

        private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering gives the grid focus, so keyboard input reaches it without a click first.
            if (sender is Syncfusion.UI.Xaml.Grid.SfDataGrid grid && !grid.IsFocused)
                grid.Focus();
        }

        private void SortSetting_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new GridSortSettingWindow(CustomerDataGrid, "RightsHolders")
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() == true && dialog.SortSpecs != null)
            {
                // The "RightsHolders" key has to match the one used in the constructor's ApplySort
                // call.
                GridSortHelper.ApplySpecs(CustomerDataGrid, "RightsHolders", dialog.SortSpecs);
            }
        }
    }
}
