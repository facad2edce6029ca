/*
 * Shows patents in a Syncfusion grid, optionally narrowed by a PatentFilter, and saves changes
 * made in the grid back to the database. LoadDataAsync is the single reload path: it fetches all
 * patents and the status list through IPatentService, filters them in memory and replaces the
 * grid's ItemsSource. The add, edit, import, abandon and refresh actions all call it again
 * afterwards. Inline cell edits and date-picker changes skip the service: they open a new DI
 * scope, look the row up in PatentDbContext by 申请号, copy one field across and save. Each operation
 * creates and disposes its own scope, so no context is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Controls;
using CnPatentManager.Models;
using CnPatentManager.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using Syncfusion.UI.Xaml.Grid;

namespace CnPatentManager.Views
{
    public partial class PatentListView : UserControl
    {
        /// <summary>
        /// Replaced on every LoadDataAsync and handed to the 案件状态 combo column as its choices.
        /// </summary>
        private List<string> _patentStatusList = new();
        /// <summary>
        /// Null means show every patent; set once in the constructor and also chooses which saved
        /// sort setting key is used.
        /// </summary>
        private readonly PatentFilter? _filter;

        public PatentListView(PatentFilter? filter = null)
        {
            _filter = filter;
            InitializeComponent();

            // Data is loaded on Loaded rather than in the constructor, so it reloads whenever WPF
            // raises Loaded for this control.
            Loaded += PatentListView_Loaded;
            PatentDataGrid.CurrentCellValidated += PatentDataGrid_CurrentCellValidated;

            // 为DataGrid启用列宽自动适应和详情框框架自适应功能
            Utilities.GridColumnAutoFitHelper.Attach(PatentDataGrid);
            Utilities.DetailsViewFrameHelper.Attach(PatentDataGrid);

            // 应用专利管理的列标题
            Utilities.GridHeaderHelper.ApplyAccessHeader(PatentDataGrid);

            // 应用默认排序；按授权年份过滤时使用单独的排序设置项
            string sortFeature = _filter?.授权年份.HasValue == true ? "PatentsGrantYear" : "Patents";
            // The key passed here must match the one computed in SortSetting_Click, so the
            // settings window edits the same saved sort that is applied here.
            Utilities.GridSortHelper.ApplySort(PatentDataGrid, sortFeature);

            // 案件状态列使用自定义比较器排序，而非字符串排序
            PatentDataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer
            {
                PropertyName = "案件状态",
                Comparer = new PatentStatusSortComparer()
            });

            // When nothing is selected the button keeps its previous label.
            PatentDataGrid.SelectionChanged += (_, _) => UpdateAbandonButton();

            // 单击专利链接列，用默认浏览器打开详情页
            PatentDataGrid.CellTapped += PatentDataGrid_CellTapped;
        }

        /// <summary>
        /// 根据当前选中专利的放弃状态，切换按钮文案与图标。
        /// </summary>
        private void UpdateAbandonButton()
        {
            if (PatentDataGrid.SelectedItem is CnPatentBibliography selected)
            {
                // An abandoned patent gets the restore label; any other patent gets the
                // mark-abandoned label.
                AbandonButton.Content = selected.是否放弃
                    ? new IconLabel { Glyph = "\uE72C", Text = "恢复专利" }
                    : new IconLabel { Glyph = "\uE7BA", Text = "标记放弃" };
            }
        }

        /// <summary>
        /// 标记/恢复专利的“放弃”状态。放弃后，该专利未来所有年度的年费都不再计费、不再提醒。
        /// </summary>
        private async void AbandonPatent_Click(object sender, RoutedEventArgs e)
        {
            if (PatentDataGrid.SelectedItem is not CnPatentBibliography selected)
            {
                MessageBox.Show("请先在列表中选择一件专利。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Toggles the current state: an abandoned patent is restored and any other patent is
            // abandoned.
            bool abandon = !selected.是否放弃;
            string content = abandon
                ? $"确定将专利 {selected.申请号} 标记为“放弃”吗？\n\n标记后，该专利未来所有年度的年费都不再进入应缴计算，也不再提醒缴费。\n\n（如误操作，可再次点击“恢复专利”）"
                : $"确定恢复专利 {selected.申请号} 吗？\n\n恢复后，该专利将重新参与应缴年费计算。";

            if (MessageBox.Show(content, abandon ? "确认放弃" : "确认恢复",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Keeps the old date so both fields can be rolled back together if the save fails.
            var 原放弃日期 = selected.放弃日期;
            try
            {
                // The grid's own row object is changed before saving, because UpdatePatentAsync is
                // given that object; both failure paths undo these two fields so the row does not
                // show an unsaved state.
                selected.是否放弃 = abandon;
                selected.放弃日期 = abandon ? DateTime.Today : null;

                using var scope = (App.Current as App)!.Services.CreateScope();
                var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();
                if (!await patentService.UpdatePatentAsync(selected))
                {
                    // 未保存：记录恢复为原放弃状态与日期
                    selected.是否放弃 = !abandon;
                    selected.放弃日期 = 原放弃日期;
                    MessageBox.Show("保存失败，请稍后重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Only reached after a successful save; reloading rebuilds the list from the
                // database.
                await LoadDataAsync();
            }
            catch (Exception ex)
            {
                selected.是否放弃 = !abandon;
                selected.放弃日期 = 原放弃日期;
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void PatentListView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// 加载专利数据
        /// </summary>
        private async Task LoadDataAsync()
        {
            try
            {
                using var scope = (App.Current as App)!.Services.CreateScope();
                var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();

                // The status list is fetched first but is attached to the combo column only after
                // ItemsSource has been set.
                _patentStatusList = await patentService.GetPatentStatusListAsync();
                var patents = await patentService.GetAllPatentsAsync();

                // 应用筛选条件
                if (_filter != null)
                {
                    // Filtering happens in memory over the full result of GetAllPatentsAsync.
                    patents = ApplyFilter(patents);
                }

                PatentDataGrid.ItemsSource = patents;

                // If the 案件状态 column is missing or is not a combo column, the fetched list is only
                // kept in the field.
                if (PatentDataGrid.Columns.FirstOrDefault(c => c.MappingName == "案件状态") is GridComboBoxColumn comboColumn)
                {
                    comboColumn.ItemsSource = _patentStatusList;
                }
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever items it showed before.
                MessageBox.Show($"加载专利数据失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 应用筛选条件
        /// </summary>
        private List<CnPatentBibliography> ApplyFilter(List<CnPatentBibliography> patents)
        {
            // Each condition below adds a deferred Where, and nothing is evaluated until ToList at
            // the end, so all active conditions are combined with AND.
            var query = patents.AsEnumerable();

            // 客户名筛选（申请人列表包含该客户）
            if (!string.IsNullOrEmpty(_filter!.客户名))
            {
                query = query.Where(p => MatchesCustomer(p, _filter.客户名!));
            }

            // 分类筛选
            if (!string.IsNullOrEmpty(_filter.分类))
            {
                // The 未公开 category is decided by the publication and grant dates, not by 案件状态.
                // Every other category first excludes patents IsUnpublished accepts, so such a
                // patent never also appears under the category its status maps to.
                if (_filter.分类 == PatentStatusCategory.未公开)
                {
                    query = query.Where(p => PatentStatusCategory.IsUnpublished(p.公开日, p.公告日));
                }
                else
                {
                    query = query.Where(p => !PatentStatusCategory.IsUnpublished(p.公开日, p.公告日) && PatentStatusCategory.Map(p.案件状态) == _filter.分类);
                }
            }

            // 申请年份筛选
            if (_filter.申请年份.HasValue)
            {
                // 申请日 is used directly without a null check; a filing date of 2021-03-05 matches
                // 申请年份 2021.
                query = query.Where(p => p.申请日.Year == _filter.申请年份.Value);
            }

            // 授权年份筛选
            if (_filter.授权年份.HasValue)
            {
                // Patents with no 公告日 are always excluded when a grant year is set.
                query = query.Where(p => p.公告日.HasValue && p.公告日.Value.Year == _filter.授权年份.Value);
            }

            return query.ToList();
        }

        /// <summary>
        /// 判断专利是否属于指定客户（申请人列表包含该客户名）
        /// </summary>
        private static bool MatchesCustomer(CnPatentBibliography patent, string customerName)
        {
            // Matches if any applicant name contains the customer name as an ordinal,
            // case-sensitive substring. For example, customer "ABC" matches applicant "ABC Ltd".
            // Null or empty applicant names are skipped, and a patent with no applicants never
            // matches.
            return patent.申请人列表.Any(a =>
                !string.IsNullOrEmpty(a.申请人) &&
                (a.申请人 == customerName || a.申请人.Contains(customerName)));
        }

        /// <summary>
        /// 新增专利
        /// </summary>
        private async void AddPatent_Click(object sender, RoutedEventArgs e)
        {
            var window = new AddPatentWindow
            {
                Owner = Window.GetWindow(this)
            };

            // A reload needs both an accepted dialog and IsAdded set by the window.
            if (window.ShowDialog() == true && window.IsAdded)
            {
                await LoadDataAsync();
            }
        }

        /// <summary>
        /// 编辑专利
        /// </summary>
        private async void EditPatent_Click(object sender, RoutedEventArgs e)
        {
            if (PatentDataGrid.SelectedItem is CnPatentBibliography patent)
            {
                // The edit window receives only the 申请号 key, not the row object; the grid picks up
                // its changes only through the reload below.
                var window = new PatentEditWindow(patent.申请号)
                {
                    Owner = Window.GetWindow(this)
                };

                if (window.ShowDialog() == true)
                {
                    await LoadDataAsync();
                }
            }
            else
            {
                MessageBox.Show("请先在列表中选择要编辑的专利，再点击“编辑专利”。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// 导出Excel
        /// </summary>
        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 优先使用当前列表已加载的专利数据，保证导出内容与列表一致
                var patents = PatentDataGrid.ItemsSource as List<CnPatentBibliography>;
                if (patents == null || patents.Count == 0)
                {
                    MessageBox.Show("当前列表没有可导出的专利数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var saveFileDialog = new SaveFileDialog
                {
                    Title = "导出专利清单",
                    Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                    FileName = $"专利清单_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
                };

                if (saveFileDialog.ShowDialog() != true)
                {
                    return;
                }

                using var scope = (App.Current as App)!.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.PatentDbContext>();
                // A false result is reported as a warning, not as an error.
                bool success = Utilities.PatentListExport.ExportToExcel(patents, db, saveFileDialog.FileName);

                if (success)
                {
                    MessageBox.Show(
                        $"导出成功！\n\n文件保存至：{saveFileDialog.FileName}\n共导出 {patents.Count} 条专利记录",
                        "导出成功",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("没有可导出的数据。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            var guideWindow = new PatentImportGuideWindow
            {
                Owner = Window.GetWindow(this)
            };

            // The import continues only if the guide dialog was accepted and produced a file path.
            if (guideWindow.ShowDialog() != true || guideWindow.SelectedFilePath == null)
            {
                return;
            }

            var previewWindow = new PatentImportPreviewWindow(guideWindow.SelectedFilePath)
            {
                Owner = Window.GetWindow(this)
            };

            if (previewWindow.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The button is disabled while the import runs and is restored on both the success
                // path and the exception path.
                if (sender is Button importButton)
                {
                    importButton.IsEnabled = false;
                    importButton.Content = "导入中...";
                }

                var filePath = previewWindow.FilePath;
                var strategy = previewWindow.DuplicateStrategy;

                using var scope = (App.Current as App)!.Services.CreateScope();
                var importService = scope.ServiceProvider.GetRequiredService<IPatentImportService>();

                // Task.Run starts the import off the UI thread; the await resumes on the UI
                // thread, and the scope stays alive until the method ends.
                var result = await Task.Run(() => importService.ImportFromExcelAsync(filePath, strategy));

                if (sender is Button btn)
                {
                    btn.IsEnabled = true;
                    btn.Content = new IconLabel { Glyph = "\uE896", Text = "导入Excel" };
                }

                var resultWindow = new PatentImportResultWindow(result)
                {
                    Owner = Window.GetWindow(this)
                };
                resultWindow.ShowDialog();

                // Reloads only when at least one row was imported successfully.
                if (result.TotalSuccessCount > 0)
                {
                    await LoadDataAsync();
                }
            }
            catch (Exception ex)
            {
                if (sender is Button btn)
                {
                    btn.IsEnabled = true;
                    btn.Content = new IconLabel { Glyph = "\uE896", Text = "导入Excel" };
                }
                App.LogError("导入专利失败", ex);
                MessageBox.Show($"导入失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 刷新数据
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        /// <summary>
        /// 表格单元格编辑验证后：保存文本/下拉/日期的修改
        /// </summary>
        private async void PatentDataGrid_CurrentCellValidated(object sender, CurrentCellValidatedEventArgs e)
        {
            try
            {
                // Only the mapping names listed in the switch below are saved; edits to any other
                // column set changed to false and write nothing.
                var mapping = e.Column?.MappingName;
                if (string.IsNullOrEmpty(mapping)) return;
                if (e.RowData is not CnPatentBibliography patent) return;

                // Text values are trimmed, and a null NewValue stays null.
                var newValue = e.NewValue?.ToString()?.Trim();

                using var scope = (App.Current as App)!.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.PatentDbContext>();

                // Uses a fresh context and looks the row up by key; if the row no longer exists in
                // the database, the edit is dropped without any message.
                var dbPatent = await db.专利著录项.FindAsync(patent.申请号);
                if (dbPatent == null) return;

                bool changed = true;
                switch (mapping)
                {
                    case "CpqueryId":
                        // The entered ID is passed through CpqueryHelper.NormalizeId before it is
                        // stored.
                        dbPatent.CpqueryId = Utilities.CpqueryHelper.NormalizeId(newValue);
                        break;
                    case "备注":
                        dbPatent.备注 = newValue;
                        break;
                    case "案件状态":
                        // 案件状态 and 专利类型 store an empty string instead of null; the other text
                        // fields keep null.
                        dbPatent.案件状态 = newValue ?? string.Empty;
                        break;
                    case "公开号":
                        dbPatent.公开号 = newValue;
                        break;
                    case "公告号":
                        dbPatent.公告号 = newValue;
                        break;
                    case "专利名称":
                        dbPatent.专利名称 = newValue;
                        break;
                    case "专利类型":
                        dbPatent.专利类型 = newValue ?? string.Empty;
                        break;
                    case "申请日":
                        // Date columns copy the value from the bound row object instead of parsing
                        // the NewValue text.
                        dbPatent.申请日 = patent.申请日;
                        break;
                    case "公开日":
                        dbPatent.公开日 = patent.公开日;
                        break;
                    case "公告日":
                        dbPatent.公告日 = patent.公告日;
                        break;
                    default:
                        changed = false;
                        break;
                }

                if (!changed) return;

                // Unlike the date-picker handler, values are not compared here, so any edit to a
                // known column saves and updates 更新时间.
                dbPatent.更新时间 = DateTime.Now;
                await db.SaveChangesAsync();
                ShowSavedTip("✓ 已保存");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 专利的日期输入框选择的日期变化后：保存到数据库
        /// Tag 为字段名："申请日" / "公开日" / "公告日"
        /// </summary>
        private async void PatentDateInput_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The three checks below return silently for any other sender, row type or a missing
            // Tag.
            if (sender is not DateInput dateInput) return;
            if (dateInput.DataContext is not CnPatentBibliography patent) return;
            if (dateInput.Tag is not string mapping || string.IsNullOrEmpty(mapping)) return;

            try
            {
                using var scope = (App.Current as App)!.Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<Data.PatentDbContext>();
                var dbPatent = await db.专利著录项.FindAsync(patent.申请号);
                if (dbPatent == null) return;

                // Compares the picker's bound value with the stored one, so an unchanged date
                // causes no save and no tip.
                bool changed = mapping switch
                {
                    "申请日" => dbPatent.申请日 != patent.申请日,
                    "公开日" => dbPatent.公开日 != patent.公开日,
                    "公告日" => dbPatent.公告日 != patent.公告日,
                    _ => false
                };
                if (!changed) return;

                switch (mapping)
                {
                    case "申请日": dbPatent.申请日 = patent.申请日; break;
                    case "公开日": dbPatent.公开日 = patent.公开日; break;
                    case "公告日": dbPatent.公告日 = patent.公告日; break;
                    default: return;
                }

                dbPatent.更新时间 = DateTime.Now;
                await db.SaveChangesAsync();
                ShowSavedTip("✓ 已保存");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 显示"✓ 已保存"临时提示，2 秒后自动隐藏
        /// </summary>
        private async void ShowSavedTip(string text)
        {
            // Called without awaiting; each call starts its own two-second timer.
            if (SaveTipText == null) return;
            SaveTipText.Text = text;
            SaveTipText.Visibility = System.Windows.Visibility.Visible;
            try
            {
                await Task.Delay(2000);
            }
            catch
            {
            }
            // Hides the tip only if its text is unchanged, so an older timer does not hide a newer
            // message with different text.
            if (SaveTipText != null && string.Equals(SaveTipText.Text, text, StringComparison.Ordinal))
            {
                SaveTipText.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 专利列表：单击"专利链接"列，用默认浏览器打开该专利的详情页。
        /// </summary>
        private void PatentDataGrid_CellTapped(object sender, GridCellTappedEventArgs e)
        {
            try
            {
                // Only taps on the link column are handled; taps on every other cell are ignored
                // here.
                if (e.Column?.MappingName != "Cpquery链接") return;

                if (e.Record is not CnPatentBibliography patent) return;

                // An empty URL from the helper means there is nothing to open.
                var url = Utilities.CpqueryHelper.BuildDetailUrl(patent.CpqueryId);
                if (string.IsNullOrEmpty(url)) return;

                // UseShellExecute hands the URL to the system's default handler; any exception
                // from opening it is caught and ignored below.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// 弹出表格搜索面板
        /// </summary>
        private void Search_Click(object sender, RoutedEventArgs e)
        {
            Utilities.GridSearchHelper.ShowSearch(PatentDataGrid);
        }

        private void DataGrid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Gives the grid keyboard focus on hover, so it receives key input without a click
            // first.
            if (sender is SfDataGrid dg && !dg.IsFocused)
                dg.Focus();
        }

        /// <summary>
        /// 打开表格的"排序设置"窗口
        /// </summary>
        private void SortSetting_Click(object sender, RoutedEventArgs e)
        {
            // Must stay the same expression as in the constructor so the window and ApplySpecs use
            // the same saved sort key.
            string sortFeature = _filter?.授权年份.HasValue == true ? "PatentsGrantYear" : "Patents";
            var window = new GridSortSettingWindow(PatentDataGrid, sortFeature)
            {
                Owner = Window.GetWindow(this)
            };

            // Nothing is applied if the window is cancelled or returns no specs.
            if (window.ShowDialog() == true && window.SortSpecs != null)
            {
                Utilities.GridSortHelper.ApplySpecs(PatentDataGrid, sortFeature, window.SortSpecs);
            }
        }
    }
}
