/*
 * Shows the applicant list in a Syncfusion grid and lets the user add, delete, refresh, search,
 * sort, and toggle the 是否为缴费人 flag on a row. Each data operation creates its own DI scope from the
 * App's service provider, resolves IApplicantService, and disposes the scope when the method ends.
 * LoadDataAsync is the shared step: it fills the grid on Loaded and runs again after a successful
 * add or delete, a refresh, or a failed payer change. Errors appear in message boxes rather than
 * being rethrown, so no handler leaves an exception unhandled.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views
{
    public partial class ApplicantListView : UserControl
    {
        public ApplicantListView()
        {
            InitializeComponent();
            // Only helpers are wired in the constructor; the first fetch waits for the Loaded
            // event.
            Loaded += ApplicantListView_Loaded;
            Utilities.GridColumnAutoFitHelper.Attach(ApplicantDataGrid);
            Utilities.GridHeaderHelper.ApplyAccessHeader(ApplicantDataGrid);
            // The "Applicants" key is the same one passed to GridSortSettingWindow and ApplySpecs
            // in SortSetting_Click, so all three calls refer to one stored sort setting.
            Utilities.GridSortHelper.ApplySort(ApplicantDataGrid, "Applicants");
        }

        /// <summary>
        /// async void is required by the event signature; LoadDataAsync catches its own exceptions,
        /// so nothing escapes here.
        /// </summary>
        private async void ApplicantListView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            try
            {
                // The scope, and the service resolved from it, is disposed when the method
                // returns; the grid keeps only the returned collection.
                using var scope = ((App)Application.Current).Services.CreateScope();
                var applicantService = scope.ServiceProvider.GetRequiredService<IApplicantService>();
                
                var applicants = await applicantService.GetAllApplicantsAsync();
                // The whole ItemsSource is replaced with the new result rather than merged into
                // the old one.
                ApplicantDataGrid.ItemsSource = applicants;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"加载申请人数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void AddApplicant_Click(object sender, RoutedEventArgs e)
        {
            var window = new AddPatentWindow
            {
                Owner = Window.GetWindow(this)
            };
            
            var result = window.ShowDialog();
            
            // The grid reloads only when the dialog returned true and reports IsAdded, so a
            // cancelled dialog leaves the grid unchanged.
            if (result == true && window.IsAdded)
            {
                await LoadDataAsync();
            }
        }

        private void EditApplicant_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CnPatentApplicant applicant)
            {
                MessageBox.Show($"编辑申请人：{applicant.申请人}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The row button supplies the applicant through its Tag and calls the plain
        /// DeleteApplicantAsync, unlike the toolbar Delete_Click, which uses
        /// DeleteApplicantMaintainOrderAsync.
        /// </summary>
        private async void DeleteApplicant_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is CnPatentApplicant applicant)
            {
                var result = MessageBox.Show(
                    $"确定要删除申请人 {applicant.申请人} 吗？",
                    "确认删除",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        using var scope = ((App)Application.Current).Services.CreateScope();
                        var applicantService = scope.ServiceProvider.GetRequiredService<IApplicantService>();
                        
                        await applicantService.DeleteApplicantAsync(applicant.Id);
                        // The reload comes before the success message, so the grid already shows
                        // the deletion. Because LoadDataAsync swallows its own errors, "删除成功"
                        // still appears if only the reload fails.
                        await LoadDataAsync();
                        
                        MessageBox.Show("删除成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (System.Exception ex)
                    {
                        MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>工具栏 删除：删除当前选中的申请人，并自动维护约束。</summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar delete acts on the grid's SelectedItem, not on a button Tag, so it needs
            // a selected row.
            if (ApplicantDataGrid.SelectedItem is not CnPatentApplicant applicant)
            {
                MessageBox.Show("请先在列表中选择要删除的申请人。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                $"确定删除申请人 {applicant.申请人}（申请号 {applicant.申请号}，变更次序 {applicant.变更次序}，序号 {applicant.申请人序号}）吗？\n\n" +
                "删除后自动维护约束：\n" +
                "· 该变更次序剩余申请人的序号从 1 重新连续编号；\n" +
                "· 若该变更次序被删空，其后变更次序将整体前移，保持从 0 开始连续递增。",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                using var scope = ((App)Application.Current).Services.CreateScope();
                var applicantService = scope.ServiceProvider.GetRequiredService<IApplicantService>();
                // A false result shows a retry message and leaves the grid as it was; a thrown
                // exception goes to the catch below instead.
                var ok = await applicantService.DeleteApplicantMaintainOrderAsync(applicant.Id);
                if (ok)
                {
                    await LoadDataAsync();
                }
                else
                {
                    MessageBox.Show("删除失败，请重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"删除失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 单元格编辑结束：仅处理"是否为缴费人"列的变更。
        /// 触发光标所在行的缴费人切换（同"申请号+变更"下的申请人互斥）。
        /// </summary>
        private async void ApplicantDataGrid_CurrentCellEndEdit(object sender, CurrentCellEndEditEventArgs e)
        {
            // Both column-index bounds are checked before Columns is indexed.
            if (e.RowColumnIndex.ColumnIndex < 0) return;
            if (ApplicantDataGrid.Columns.Count <= e.RowColumnIndex.ColumnIndex) return;
            var column = ApplicantDataGrid.Columns[e.RowColumnIndex.ColumnIndex];
            // The column is matched by MappingName, so only edits to 是否为缴费人 reach the service.
            if (column.MappingName != nameof(CnPatentApplicant.是否为缴费人)) return;

            // The event's RowIndex is a grid row index, which GridIndexResolver maps to a position
            // in View.Records; any result outside that range is ignored.
            var recordIndex = GridIndexResolver.ResolveToRecordIndex(ApplicantDataGrid, e.RowColumnIndex.RowIndex);
            if (recordIndex < 0 || recordIndex >= ApplicantDataGrid.View.Records.Count) return;

            if (ApplicantDataGrid.View.Records[recordIndex].Data is not CnPatentApplicant applicant)
                return;

            // The new flag is read from the bound object, so this relies on the edit having been
            // written back by the time CurrentCellEndEdit fires.
            await HandlePayerChangeAsync(applicant);
        }

        /// <summary>
        /// 设置指定申请人为缴费人；同"申请号+变更"下已有其他缴费人时服务拒绝设置。
        /// 失败时提示并重新加载列表。
        /// </summary>
        private async Task HandlePayerChangeAsync(CnPatentApplicant applicant)
        {
            try
            {
                using var scope = ((App)Application.Current).Services.CreateScope();
                var applicantService = scope.ServiceProvider.GetRequiredService<IApplicantService>();

                // The call sends the row's current flag value for its Id; the result reports
                // Success, IsPayerConflict and ErrorMessage.
                var result = await applicantService.SetPayerAsync(applicant.Id, applicant.是否为缴费人);
                if (!result.Success)
                {
                    if (result.IsPayerConflict)
                    {
                        MessageBox.Show(result.ErrorMessage, "缴费人设置失败",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        MessageBox.Show(result.ErrorMessage, "操作失败",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // Reloading on failure throws away the rejected checkbox state, so the grid
                    // shows the stored values again. A successful change does not reload.
                    await LoadDataAsync();
                    return;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"设置缴费人失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                await LoadDataAsync();
            }
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            Utilities.GridSearchHelper.ShowSearch(ApplicantDataGrid);
        }

        private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering gives the grid keyboard focus if it does not already have it.
            if (sender is SfDataGrid dataGrid && !dataGrid.IsFocused)
                dataGrid.Focus();
        }

        private void SortSetting_Click(object sender, RoutedEventArgs e)
        {
            var win = new Views.GridSortSettingWindow(ApplicantDataGrid, "Applicants")
            {
                Owner = Window.GetWindow(this)
            };
            // The settings are applied only when the dialog returns true and produced SortSpecs.
            if (win.ShowDialog() == true && win.SortSpecs != null)
            {
                Utilities.GridSortHelper.ApplySpecs(ApplicantDataGrid, "Applicants", win.SortSpecs);
            }
        }
    }
}
