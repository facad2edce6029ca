/*
 * Shows office notice records from the database in a grid and lets the user add more from PDF
 * files or CPC zip archives. Both import handlers follow one path: extract (file name, data) pairs
 * into _extracted, ask for confirmation in NoticeImportConfirmWindow, pass the items and the
 * window's CreateMissingPatents choice to IOfficeNoticeImportService.ImportNoticesAsync, then
 * reload the grid. The database context and the import service are each resolved from a new DI
 * scope that is disposed when the method ends. Progress and warnings go to StatusText, and import
 * exceptions are shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 通知书导入视图。展示 `通知书` 表（由 Access 300 表导入自动填充），
    /// 也可通过上传 PDF 文件或 CPC 压缩包补齐缺失的通知书记录（⚡ 联动更新专利状态）。
    /// </summary>
    public partial class NoticeImportView : UserControl
    {
        /// <summary>
        /// Latest extracted batch, overwritten by each pick that finds data; it stays set after a
        /// cancelled or finished import and is null before the first extraction.
        /// </summary>
        private List<(string 文件名, CnNoticeData 数据)>? _extracted;

        public NoticeImportView()
        {
            InitializeComponent();
            Loaded += NoticeImportView_Loaded;
            // The "OfficeNotices" key passed to the sort helper is the same one SortSetting_Click
            // uses, so both work on one sort configuration.
            GridColumnAutoFitHelper.Attach(NoticeDataGrid);
            GridHeaderHelper.ApplyAccessHeader(NoticeDataGrid);
            GridSortHelper.ApplySort(NoticeDataGrid, "OfficeNotices");
            // Lets users copy and cut cell data from the grid.
            NoticeDataGrid.GridCopyOption = Syncfusion.UI.Xaml.Grid.GridCopyOption.CopyData | Syncfusion.UI.Xaml.Grid.GridCopyOption.CutData;
        }

        /// <summary>
        /// Load failures are caught inside LoadNoticesAsync, so this async void handler does not
        /// throw them.
        /// </summary>
        private async void NoticeImportView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadNoticesAsync();
        }

        private async Task LoadNoticesAsync()
        {
            try
            {
                using var scope = (App.Current as App)!.Services.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
                // Newest issue date first; no tracking is needed because the list is only
                // displayed and the context is disposed with the scope.
                var list = await ctx.通知书.AsNoTracking().OrderByDescending(n => n.发文日).ToListAsync();
                NoticeDataGrid.ItemsSource = list;
                StatusText.Text = $"共 {list.Count} 条通知书记录（来自 Access 300 表导入与 PDF/CPC 导入）。";

                if (list.Count > 0)
                {
                    // Selecting index 0 highlights the newest notice; an empty list leaves the
                    // selection unset.
                    NoticeDataGrid.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = "加载通知书数据失败：" + ex.Message;
            }
        }

        private async void PickFiles_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择通知书/证书 PDF 文件（可多选）",
                Filter = "PDF 文件 (*.pdf)|*.pdf|所有文件 (*.*)|*.*",
                Multiselect = true
            };
            // A cancelled dialog or an empty selection leaves the view unchanged.
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;

            try
            {
                StatusText.Text = "正在提取 PDF 数据…";
                using var scope = (App.Current as App)!.Services.CreateScope();
                var import = scope.ServiceProvider.GetRequiredService<IOfficeNoticeImportService>();

                var extractResult = await import.ExtractFromPdfFilesAsync(dlg.FileNames);
                _extracted = extractResult.Items;

                // 如果有提取失败的文件，通过状态栏提示
                if (extractResult.Failures.Count > 0)
                {
                    // Only the first five failed file names are listed; with 7 failures the text
                    // shows five names plus " 等 7 个".
                    var failedNames = string.Join("、", extractResult.Failures.Take(5).Select(f => System.IO.Path.GetFileName(f.FilePath)));
                    var more = extractResult.Failures.Count > 5 ? $" 等 {extractResult.Failures.Count} 个" : "";
                    // Only the first failure's reason is shown, with a fixed text when it has
                    // none.
                    var reason = extractResult.Failures.FirstOrDefault().Reason ?? "无法提取文字";
                    StatusText.Text = $"{extractResult.Failures.Count} 个文件未能提取（{reason}）：{failedNames}{more}";
                }

                // When nothing was extracted, the failure message from above is kept; the generic
                // message appears only if there were no failures either.
                if (_extracted == null || _extracted.Count == 0)
                {
                    if (extractResult.Failures.Count == 0)
                        StatusText.Text = "未能从所选文件提取到数据。";
                    return;
                }

                var window = new NoticeImportConfirmWindow(_extracted) { Owner = Window.GetWindow(this) };
                // If the user cancels here, nothing is imported.
                if (window.ShowDialog() != true) return;

                // The extraction and the import use the same service instance from this scope.
                var result = await import.ImportNoticesAsync(_extracted, new NoticeImportOptions
                {
                    CreateMissingPatents = window.CreateMissingPatents
                });

                StatusText.Text = $"导入完成：成功 {result.成功数} 份，联动更新专利 {result.状态更新数} 个";
                // Each warning is added on its own line after the summary.
                foreach (var warning in result.警告)
                    StatusText.Text += "\n⚠ " + warning;

                // Reloads so newly imported notices and their updated state show in the grid.
                await LoadNoticesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void PickCpcZip_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择 CPC 客户端压缩包（可多选）",
                Filter = "ZIP 压缩包 (*.zip)|*.zip|所有文件 (*.*)|*.*",
                Multiselect = true
            };
            if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;

            try
            {
                StatusText.Text = "正在解析 CPC 压缩包…";

                var extracted = new List<(string 文件名, CnNoticeData 数据)>();
                foreach (var zip in dlg.FileNames)
                {
                    // Task.Run keeps zip parsing off the UI thread; the archives are still parsed
                    // one after another.
                    var items = await Task.Run(() => CpcImportService.ExtractFromCpcZip(zip));
                    foreach (var (data, cpcFile) in items)
                    {
                        // The name from inside the archive labels the item, falling back to the
                        // zip path when it is empty.
                        extracted.Add((string.IsNullOrEmpty(cpcFile) ? zip : cpcFile, data));
                    }
                }

                if (extracted.Count == 0)
                {
                    StatusText.Text = "未能从所选压缩包解析到数据。";
                    return;
                }

                _extracted = extracted;
                // The scope is created only after data is found, so an empty result never resolves
                // the service.
                using var scope = (App.Current as App)!.Services.CreateScope();
                var import = scope.ServiceProvider.GetRequiredService<IOfficeNoticeImportService>();

                var window = new NoticeImportConfirmWindow(_extracted) { Owner = Window.GetWindow(this) };
                if (window.ShowDialog() != true) return;

                var result = await import.ImportNoticesAsync(_extracted, new NoticeImportOptions
                {
                    CreateMissingPatents = window.CreateMissingPatents
                });

                StatusText.Text = $"导入完成：成功 {result.成功数} 份，联动更新专利 {result.状态更新数} 个";
                foreach (var warning in result.警告)
                    StatusText.Text += "\n⚠ " + warning;

                await LoadNoticesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads the grid from the database, discarding the current row selection.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadNoticesAsync();

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            GridSearchHelper.ShowSearch(NoticeDataGrid);
        }

        private void SortSetting_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new GridSortSettingWindow(NoticeDataGrid, "OfficeNotices")
            {
                Owner = Window.GetWindow(this)
            };
            // Specs are applied only when the dialog was confirmed and returned a non-null list.
            if (dialog.ShowDialog() == true && dialog.SortSpecs != null)
            {
                GridSortHelper.ApplySpecs(NoticeDataGrid, "OfficeNotices", dialog.SortSpecs);
            }
        }
    }
}
