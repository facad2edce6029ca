/*
 * Runs a modal dialog that registers a patent either from typed input or from a PDF that is
 * dropped or picked; the fields read from the PDF prefill the form while a WebView2 pane previews
 * the file. Typing in the application number box is filtered and cleaned to at most 13 characters.
 * Each change re-derives the patent type, which rebuilds the payment-year lists, defaults the end
 * year, and enables or clears the publication fields. On Add the form is validated, then either a
 * new record with applicants, inventors and yearly plan rows is stored, or, if the number already
 * exists, a comparison dialog decides how the stored record is updated. Each database step opens
 * its own dependency-injection scope and disposes it in a finally block. After a successful save,
 * notice archiving (and, for new records only, agency recording) runs as a follow-up step whose
 * failure only shows a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Services;
using CnPatentManager.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager.Views;

/// <summary>
/// 添加专利窗口代码
/// </summary>
public partial class AddPatentWindow : Window
{
    // 分割申请人字符串的分隔符
    private static readonly char[] ApplicantSeparators = [';', '；', ',', '，', '、'];

    /// <summary>
    /// Set to true only after a database write succeeds (an insert or an update), so the caller can
    /// tell that a refresh is needed even when DialogResult is not inspected.
    /// </summary>
    public bool IsAdded { get; private set; }
    /// <summary>
    /// Filled by InitializeControlsAsync and used as the status ComboBox's ItemsSource; it stays
    /// empty until that load finishes.
    /// </summary>
    private List<string> _patentStatusList = new();

    // PDF 拖拽自动填写状态
    private bool _pdfViewerReady;
    /// <summary>
    /// Remembered so that a PDF loaded before the WebView2 core is ready can still be shown once
    /// initialization completes, and so its file name can be passed along when a notice is
    /// archived.
    /// </summary>
    private string? _currentPdfPath;
    /// <summary>
    /// The most recent successful extraction. Later steps read it: the status rule engine, the
    /// comparison dialog, the agency fallback and notice archiving. It is replaced on every
    /// successful load and never cleared.
    /// </summary>
    private CnNoticeData? _lastExtractedData;

    // 申请号自动规整：粘贴时只保留合法字符的队列标志（Dispatcher 合并，避免与键入插入冲突）
    private bool _appNoNormalizeQueued;

    // 外观设计保护期限截止日：该日之前申请为 10 年，该日起申请为 15 年。
    private static readonly DateTime DesignPatentExtensionDate = new DateTime(2021, 6, 1);

    /// <summary>
    /// The viewer start-up is not awaited, so the window can show and accept drops while WebView2
    /// is still initializing. InitPdfViewerAsync catches its own exceptions.
    /// </summary>
    public AddPatentWindow()
    {
        InitializeComponent();
        Loaded += AddPatentWindow_Loaded;
        InitPdfViewerAsync();
    }

    #region 拖拽 PDF 自动填写

    /// <summary>
    /// Completes WebView2 initialization and sets the ready flag. If a PDF was loaded while
    /// initialization was pending, it navigates to that file now. On failure it only reports the
    /// error in the title text, and PDF extraction still works without a preview.
    /// </summary>
    private async System.Threading.Tasks.Task InitPdfViewerAsync()
    {
        try
        {
            await PdfViewer.EnsureCoreWebView2Async(null, null);
            _pdfViewerReady = true;
            if (!string.IsNullOrEmpty(_currentPdfPath))
            {
                PdfViewer.CoreWebView2.Navigate(new Uri(_currentPdfPath!).AbsoluteUri);
                PdfTitle.Text = System.IO.Path.GetFileName(_currentPdfPath!);
            }
        }
        catch (Exception ex)
        {
            PdfTitle.Text = "PDF 预览不可用：" + ex.Message;
        }
    }

    private void Window_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Only a file drop gets the Copy cursor. Marking the event handled keeps the effect from
        // being replaced further down the route.
        e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private async void PickPdf_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择公开公告 / 证书 / 通知书 PDF 文件",
            Filter = "PDF 文件 (*.pdf)|*.pdf",
            Multiselect = false
        };
        // A cancelled or closed dialog returns false or null, so nothing is loaded.
        if (dlg.ShowDialog() != true) return;
        await LoadFromPdfAsync(dlg.FileName);
    }

    private async void Window_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)) return;
        // Only the first path ending in .pdf (case-insensitive) is used; any other dropped files
        // are ignored.
        var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop)!;
        var pdf = files.FirstOrDefault(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));
        if (pdf == null)
        {
            System.Windows.MessageBox.Show("请拖入 PDF 文件（公开公告 / 证书 / 通知书）。", "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        await LoadFromPdfAsync(pdf);
    }

    private async System.Threading.Tasks.Task LoadFromPdfAsync(string pdf)
    {
        try
        {
            StatusDropText.Text = "正在提取 " + System.IO.Path.GetFileName(pdf) + " …";
            // Extraction runs on a thread-pool thread so the UI stays responsive. The await
            // resumes on the UI thread, so the form controls below can be touched directly. A null
            // result comes with an optional reason string that is shown to the user.
            var (data, reason) = await System.Threading.Tasks.Task.Run(() => CnDocumentReader.ReadFromPdfWithReason(pdf));
            if (data == null)
            {
                StatusDropText.Text = "PDF 提取失败。";
                System.Windows.MessageBox.Show(reason ?? "未能从该 PDF 提取到数据。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // The data is stored before the form is filled, so later steps see the same extraction
            // that produced the form values. The path is stored even when the preview is not ready
            // yet, so InitPdfViewerAsync can navigate to it later.
            _lastExtractedData = data;
            FillFormFromExtracted(data);
            _currentPdfPath = pdf;

            // 切换预览到新 PDF
            if (_pdfViewerReady && PdfViewer.CoreWebView2 != null)
            {
                PdfViewer.CoreWebView2.Navigate(new Uri(pdf).AbsoluteUri);
                PdfTitle.Text = System.IO.Path.GetFileName(pdf);
            }

            // For example, a notice dated 2024-03-05 with first-year value 7 reports "发文日
            // 2024-03-05" and "首年年度 7". Missing values show as "—" or "未知".
            StatusDropText.Text = $"已从 {System.IO.Path.GetFileName(pdf)} 自动填写" +
                $"（识别：{data.通知书名称 ?? "未知"}；发文日 {data.发文日?.ToString("yyyy-MM-dd") ?? "—"}；" +
                $"首年年度 {data.首年年度?.ToString() ?? "—"}），请在右侧预览核对后修改，再点击“添加”。";
        }
        catch (Exception ex)
        {
            StatusDropText.Text = "PDF 提取失败。";
            System.Windows.MessageBox.Show("提取 PDF 失败：" + ex.Message, "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Only non-empty extracted values overwrite the form, so fields the user already typed survive
    /// a partial extraction. Setting the application number raises TextChanged, which re-derives
    /// the type and year lists. Setting the application date then raises its own handler and
    /// recalculates the maximum years with that date.
    /// </summary>
    private void FillFormFromExtracted(CnNoticeData data)
    {
        if (!string.IsNullOrEmpty(data.申请号)) ApplicationNumberTextBox.Text = data.申请号;
        if (data.申请日.HasValue) ApplicationDatePicker.SelectedDate = data.申请日;
        if (!string.IsNullOrEmpty(data.公开号)) PublicationNumberTextBox.Text = data.公开号;
        if (data.公开日.HasValue) PublicationDatePicker.SelectedDate = data.公开日;
        if (!string.IsNullOrEmpty(data.公告号)) AnnouncementNumberTextBox.Text = data.公告号;
        if (data.公告日.HasValue) AnnouncementDatePicker.SelectedDate = data.公告日;
        if (!string.IsNullOrEmpty(data.发明创造名称)) PatentNameTextBox.Text = data.发明创造名称;
        if (data.申请人.Count > 0) ApplicantsTextBox.Text = string.Join("、", data.申请人);
        if (data.发明人.Count > 0) InventorsTextBox.Text = string.Join("、", data.发明人);

        // The mapped status is selected only when the status list has already been loaded and
        // contains it. Otherwise the current selection is left as is.
        var mapped = NoticeStatusMapper.MapStatus(data.通知书名称 ?? "");
        if (mapped != null && PatentStatusComboBox.ItemsSource != null &&
            PatentStatusComboBox.Items.Contains(mapped))
        {
            PatentStatusComboBox.SelectedItem = mapped;
        }

        if (data.首年年度.HasValue)
        {
            FirstYearTextBox.Text = data.首年年度.ToString();
            // The start year is prefilled only when none is chosen or the empty entry is selected,
            // so a manual choice is not overridden. The boxed int matches the int items in the
            // year list.
            if (PlanStartYearComboBox.SelectedItem == null || (PlanStartYearComboBox.SelectedItem is string startText && startText.Length == 0))
                PlanStartYearComboBox.SelectedItem = data.首年年度.Value;
        }
    }

    #endregion

    /// <summary>
    /// 窗口加载完成事件
    /// </summary>
    private async void AddPatentWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        // The status list and year lists are filled after the window has loaded, because they come
        // from an asynchronous service call.
        await InitializeControlsAsync();
    }

    /// <summary>
    /// 异步初始化控件
    /// </summary>
    private async System.Threading.Tasks.Task InitializeControlsAsync()
    {
        try
        {
            // A scope is created so that scoped services are resolved fresh and released in the
            // finally block.
            var scope = ((App)Application.Current).Services.CreateScope();
            try
            {
                var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();

                _patentStatusList = await patentService.GetPatentStatusListAsync();

                PatentStatusComboBox.ItemsSource = _patentStatusList;
                // "专利权维持" is preferred as the default status when the list contains it. Otherwise
                // the first entry is used, and an empty list leaves nothing selected.
                if (_patentStatusList.Contains("专利权维持"))
                {
                    PatentStatusComboBox.SelectedItem = "专利权维持";
                }
                else if (_patentStatusList.Count > 0)
                {
                    PatentStatusComboBox.SelectedIndex = 0;
                }

                InitializeYearComboBoxes();
            }
            finally
            {
                scope.Dispose();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("初始化控件失败：" + ex.Message, "错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// 初始化年度选择下拉框
    /// </summary>
    private void InitializeYearComboBoxes()
    {
        // Builds 21 entries: an empty string first, then 1 through 20. The empty entry means "no
        // year". GetSelectedYear maps it to null because int.TryParse fails on an empty string.
        var yearList = new List<object> { string.Empty };
        yearList.AddRange(Enumerable.Range(1, 20).Cast<object>());

        PlanStartYearComboBox.ItemsSource = yearList;
        PlanEndYearComboBox.ItemsSource = yearList;
    }

    /// <summary>
    /// 专利号输入框文本变化事件
    /// </summary>
    private void ApplicationNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // 规整后清洗（去空格/连字符）并保留光标相对位置，粘贴自带分隔符也能一次规整
        if (!_appNoNormalizeQueued)
        {
            // The flag merges several TextChanged events into one queued pass at Background
            // priority, which runs after the current typing or paste has been applied. When the
            // callback sets Text it raises TextChanged again, but that second pass finds cleaned
            // == raw and stops.
            _appNoNormalizeQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _appNoNormalizeQueued = false;
                var raw = ApplicationNumberTextBox.Text ?? string.Empty;
                string cleaned = CleanApplicationNumber(raw);
                if (cleaned == raw) return;
                int caret = ApplicationNumberTextBox.SelectionStart;
                ApplicationNumberTextBox.Text = cleaned;
                // The caret keeps its old index, clamped to the new length. For example, with
                // "2021-1" and the caret at 6, the cleaned text is "20211" and the caret moves to
                // 5.
                ApplicationNumberTextBox.SelectionStart = Math.Min(cleaned.Length, Math.Max(0, caret));
                UpdateApplicationNumberHint();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        UpdateApplicationNumberHint();

        // This reads the box before the queued cleanup has run, so it may still contain
        // separators. Five characters are required before a type is derived.
        string patentNumber = ApplicationNumberTextBox.Text.Trim().ToUpper();

        if (patentNumber.Length >= 5)
        {
            string patentType = PatentNumberValidator.GetPatentType(patentNumber);
            PatentTypeTextBox.Text = patentType;

            // 专利类型确定时，同步更新缴费年度下拉列表和公开日状态
            UpdateYearComboBoxesByPatentType(patentType);
            // Publication fields stay enabled only for "发明". Any other type disables and clears
            // them.
            UpdatePublicationControlsState(patentType);
        }
        else
        {
            // Below five characters the type is unknown, so the publication fields are enabled
            // again and both year lists fall back to 1 through 20.
            PatentTypeTextBox.Text = string.Empty;
            SetPublicationControlsEnabled(true);
            UpdateYearComboBoxesByMaxYear(20);
        }
    }

    /// <summary>
    /// 申请号输入预检：只允许数字，X 仅可作为第 13 位
    /// </summary>
    private void ApplicationNumberTextBox_PreviewTextInput(System.Object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // The count is the length the text would have after the typed input replaces the current
        // selection, not the caret position. Digits are accepted while that count is below 13. X
        // (either case) is accepted only when exactly 12 characters are present, which makes it
        // the 13th. Anything else cancels the whole input.
        string currentText = ApplicationNumberTextBox.Text ?? string.Empty;
        int insertIndex = Math.Min(ApplicationNumberTextBox.SelectionStart, currentText.Length);
        string afterRemoval = currentText.Remove(insertIndex, Math.Min(ApplicationNumberTextBox.SelectionLength, currentText.Length - insertIndex));
        int existingCount = afterRemoval.Length;

        string text = e.Text;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c >= '0' && c <= '9')
            {
                if (existingCount >= 13) { e.Handled = true; return; }
                existingCount++;
            }
            else if (c == 'x' || c == 'X')
            {
                // For example, with 12 digits present "x" is accepted. With 11 or 13 digits
                // present it is rejected.
                if (!(existingCount == 12)) { e.Handled = true; return; }
                existingCount++;
            }
            else
            {
                e.Handled = true; return;
            }
        }
    }

    private void ApplicationNumberTextBox_Pasting(System.Object sender, System.Windows.DataObjectPastingEventArgs e)
    {
        // A clean paste is left to the default command, and the queued TextChanged cleanup still
        // caps the combined length afterwards.
        if (!(e.DataObject.GetData(typeof(string)) is string pasted) || pasted.Length == 0)
            return;

        string cleaned = CleanApplicationNumber(pasted);
        if (cleaned == pasted)
            return;

        if (cleaned.Length == 0)
        {
            // A paste with nothing usable is cancelled rather than inserting nothing over the
            // current selection.
            e.CancelCommand();
            return;
        }

        e.CancelCommand();
        string currentText = ApplicationNumberTextBox.Text ?? string.Empty;
        int insertIndex = Math.Min(ApplicationNumberTextBox.SelectionStart, currentText.Length);
        string afterRemoval = currentText.Remove(insertIndex, Math.Min(ApplicationNumberTextBox.SelectionLength, currentText.Length - insertIndex));
        // The pasted text is spliced in place of the selection, and the whole result is cleaned
        // again, so the 13-character cap and the X rule apply to the combined text. For example,
        // pasting "2021 1000 0001.2" into an empty box gives "2021100000012".
        var final = CleanApplicationNumber(afterRemoval.Insert(insertIndex, cleaned));
        ApplicationNumberTextBox.Text = final;
        ApplicationNumberTextBox.SelectionStart = Math.Min(final.Length, insertIndex + cleaned.Length);
    }

    /// <summary>
    /// Keeps digits until 13 characters have been collected. It keeps an x or X, normalized to
    /// uppercase X, only when exactly 12 characters are already collected, and drops every other
    /// character. For example, "2021-10000000X1" becomes "202110000000X": the trailing 1 is dropped
    /// because the result is already full.
    /// </summary>
    private static string CleanApplicationNumber(string raw)
    {
        var sb = new System.Text.StringBuilder(13);
        string t = raw ?? string.Empty;
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            if (c >= '0' && c <= '9')
            {
                if (sb.Length < 13) sb.Append(c);
            }
            else if (c == 'x' || c == 'X')
            {
                if (sb.Length == 12) sb.Append('X');
            }
        }
        return sb.ToString();
    }

    private void UpdateApplicationNumberHint()
    {
        if (ApplicationNumberHint == null) return;
        var raw = (ApplicationNumberTextBox.Text ?? string.Empty);
        var clean = CleanApplicationNumber(raw);

        // 提示颜色取自资源：普通 / 错误 / 校验通过
        var plainBrush = (System.Windows.Media.Brush)FindResource("TextTertiaryBrush");
        // All three brushes are looked up before any branch runs, so a missing resource key throws
        // even when the hint ends up blank.
        var dangerBrush = (System.Windows.Media.Brush)FindResource("DangerBrush");
        var successBrush = (System.Windows.Media.Brush)FindResource("SuccessBrush");

        void Set(string message, System.Windows.Media.Brush brush)
        {
            ApplicationNumberHint.Text = message;
            ApplicationNumberHint.Foreground = brush;
        }

        // The checks run in order and stop at the first failure. The later branches can index
        // positions 0–12 safely because the cleaned text is exactly 13 characters there, and
        // position 4 is always a digit because X can only occur at index 12.
        if (clean.Length == 0) { Set(string.Empty, plainBrush); return; }
        // For example, 9 collected digits give "还差 4 位（共 13 位，当前 9 位）".
        if (clean.Length < 13) { Set($"还差 {13 - clean.Length} 位（共 13 位，当前 {clean.Length} 位）", plainBrush); return; }
        if (!clean.StartsWith("20")) { Set($"前 4 位须为申请年份，以 20 开头（当前 '{clean.Substring(0, 4)}'）", dangerBrush); return; }
        if ("123689".IndexOf(clean[4]) < 0) { Set($"第 5 位须为 1/2/3/6/8/9（专利类型位，当前 '{clean[4]}'）", dangerBrush); return; }
        // The expected check character is taken from index 12 of the string CalculateCheckDigit
        // returns for the first 12 characters. A result of any other length yields '?', which
        // never matches, so the error branch is shown.
        var expectedNumber = PatentNumberValidator.CalculateCheckDigit(clean.Substring(0, 12));
        char expectedCheck = expectedNumber.Length == 13 ? expectedNumber[12] : '?';
        if (clean[12] != expectedCheck) { Set($"校验位错误：应为 {expectedCheck}（当前 '{clean[12]}'）", dangerBrush); return; }
        Set("校验通过 · 专利类型：" + PatentNumberValidator.GetPatentType(clean), successBrush);
    }

    /// <summary>
    /// With no application date chosen, today is used, so a design patent then gets the 15-year
    /// limit.
    /// </summary>
    private void UpdateYearComboBoxesByPatentType(string patentType)
    {
        DateTime appDate = ApplicationDatePicker.SelectedDate ?? DateTime.Today;
        int maxYear = GetMaxProtectionYears(patentType, appDate);

        UpdateYearComboBoxesByMaxYear(maxYear);

        // 若缴费结束年度未手动选择，默认设为最大年限
        if (PlanEndYearComboBox.SelectedItem == null || (PlanEndYearComboBox.SelectedItem is string endText && endText.Length == 0))
            PlanEndYearComboBox.SelectedItem = maxYear;

        if (patentType == "外观设计")
        {
            // The tooltip states which design-patent limit applies, using the same cutoff date as
            // GetMaxProtectionYears.
            string maxDesc = appDate < DesignPatentExtensionDate ? "10年（2021年6月1日前申请）" : "15年（2021年6月1日后申请）";
            PlanEndYearComboBox.ToolTip = $"本系统负责缴费的最后年度（外观设计最大{maxDesc}）";
        }
        else
        {
            PlanEndYearComboBox.ToolTip = $"本系统负责缴费的最后年度（{patentType}最大{maxYear}年）";
        }
    }

    /// <summary>
    /// The old selections are read before the lists are replaced so they can be restored
    /// afterwards. A value above the new maximum is not reselected. For example, an end year of 20
    /// is dropped when the type becomes "实用新型" (max 10). Both boxes share one list instance.
    /// </summary>
    private void UpdateYearComboBoxesByMaxYear(int maxYear)
    {
        int? oldStartYear = GetSelectedYear(PlanStartYearComboBox);
        int? oldEndYear = GetSelectedYear(PlanEndYearComboBox);

        var list = new List<object> { string.Empty };
        list.AddRange(Enumerable.Range(1, maxYear).Cast<object>());

        PlanStartYearComboBox.ItemsSource = list;
        PlanEndYearComboBox.ItemsSource = list;

        if (oldStartYear.HasValue && oldStartYear.Value <= maxYear)
            PlanStartYearComboBox.SelectedItem = oldStartYear.Value;
        if (oldEndYear.HasValue && oldEndYear.Value <= maxYear)
            PlanEndYearComboBox.SelectedItem = oldEndYear.Value;
    }

    private void UpdatePublicationControlsState(string patentType)
    {
        bool isInvention = patentType == "发明";
        SetPublicationControlsEnabled(isInvention);
    }

    /// <summary>
    /// Disabling also clears the publication number and date, so a non-invention patent is not
    /// saved with leftover publication data.
    /// </summary>
    private void SetPublicationControlsEnabled(bool enabled)
    {
        PublicationNumberTextBox.IsEnabled = enabled;
        PublicationDatePicker.IsEnabled = enabled;

        if (!enabled)
        {
            PublicationNumberTextBox.Text = string.Empty;
            PublicationDatePicker.SelectedDate = null;
        }
    }

    private void ApplicationDatePicker_SelectedDateChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        string patentType = PatentTypeTextBox.Text;
        // Until a type has been derived from the application number, a date change does nothing.
        // For example, a design patent filed 2021-05-31 gets 10 years, while one filed 2021-06-01
        // gets 15.
        if (!string.IsNullOrEmpty(patentType))
        {
            UpdateYearComboBoxesByPatentType(patentType);
        }
    }

    private void ApplicantsTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdatePayerComboBox();
    }

    /// <summary>
    /// 更新缴费人下拉选项：按全角/半角分隔符分割申请人
    /// </summary>
    private void UpdatePayerComboBox()
    {
        // The payer choice is recomputed from the applicant text on every edit. The previous payer
        // is kept only if that exact name is still present; otherwise the first applicant becomes
        // payer, and an empty list leaves no payer.
        string applicantsText = ApplicantsTextBox.Text?.Trim() ?? string.Empty;
        string? currentSelection = PayerComboBox.SelectedItem as string;

        var applicants = applicantsText
            .Split(ApplicantSeparators,
                StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();

        PayerComboBox.ItemsSource = applicants;

        if (applicants.Count > 0)
        {
            if (!string.IsNullOrEmpty(currentSelection) && applicants.Contains(currentSelection))
                PayerComboBox.SelectedItem = currentSelection;
            else
                PayerComboBox.SelectedIndex = 0;
        }
        else
        {
            PayerComboBox.SelectedIndex = -1;
        }
    }

    #region 已存在专利更新处理

    /// <summary>
    /// 处理已存在专利的更新：弹出对比窗口，应用策略
    /// </summary>
    private async System.Threading.Tasks.Task HandleExistingPatentAsync(
        CnPatentBibliography existing, string applicationNumber)
    {
        // The status the rule engine proposes from the last notice and the stored status is only
        // shown to the user here. It is computed again against the reloaded entity before saving.
        string? noticeName = _lastExtractedData?.通知书名称;
        string? currentStatus = existing.案件状态;
        var statusResult = StatusRuleEngine.Apply(noticeName ?? "", currentStatus, _lastExtractedData);
        var compare = new ComparePatentWindow(
            existing,
            ApplicationDatePicker.SelectedDate,
            GetNullIfEmpty(PatentNameTextBox.Text),
            GetNullIfEmpty(PublicationNumberTextBox.Text),
            PublicationDatePicker.SelectedDate,
            GetNullIfEmpty(AnnouncementNumberTextBox.Text),
            AnnouncementDatePicker.SelectedDate,
            _lastExtractedData?.通知书名称,
            statusResult.新状态,
            statusResult.说明,
            ParseApplicants(ApplicantsTextBox.Text),
            ParseApplicants(InventorsTextBox.Text))
        {
            Owner = this
        };

        // Closing the comparison dialog without confirming, or choosing 取消, leaves the database
        // untouched and this window open.
        bool? dialogResult = compare.ShowDialog();
        if (dialogResult != true || compare.SelectedStrategy == PatentUpdateStrategy.取消)
        {
            return;
        }

        try
        {
            var scope = ((App)Application.Current).Services.CreateScope();
            try
            {
                var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
                // The entity is loaded through this scope's context, so the changes below are
                // tracked and written by SaveChangesAsync. If FindAsync returns null, nothing is
                // written and the window stays open.
                var target = await db.专利著录项.FindAsync(applicationNumber);
                if (target != null)
                {
                    // With 用PDF覆盖, each field takes the form value whenever the form has one.
                    // Otherwise a form value fills only fields that are blank or default in
                    // storage. In both modes an empty form value never clears a stored value.
                    bool overwrite = compare.SelectedStrategy == PatentUpdateStrategy.用PDF覆盖;
                    if (overwrite || target.申请日 == default)
                    {
                        if (ApplicationDatePicker.SelectedDate.HasValue)
                            target.申请日 = ApplicationDatePicker.SelectedDate.Value;
                    }
                    if (overwrite || string.IsNullOrEmpty(target.专利名称))
                    {
                        if (!string.IsNullOrWhiteSpace(PatentNameTextBox.Text))
                            target.专利名称 = PatentNameTextBox.Text.Trim();
                    }
                    if (overwrite || string.IsNullOrEmpty(target.公开号))
                    {
                        if (!string.IsNullOrWhiteSpace(PublicationNumberTextBox.Text))
                            target.公开号 = PublicationNumberTextBox.Text.Trim();
                    }
                    if (overwrite || !target.公开日.HasValue)
                    {
                        if (PublicationDatePicker.SelectedDate.HasValue)
                            target.公开日 = PublicationDatePicker.SelectedDate.Value;
                    }
                    if (overwrite || string.IsNullOrEmpty(target.公告号))
                    {
                        if (!string.IsNullOrWhiteSpace(AnnouncementNumberTextBox.Text))
                            target.公告号 = AnnouncementNumberTextBox.Text.Trim();
                    }
                    if (overwrite || !target.公告日.HasValue)
                    {
                        if (AnnouncementDatePicker.SelectedDate.HasValue)
                            target.公告日 = AnnouncementDatePicker.SelectedDate.Value;
                    }

                    string? latestNoticeName = _lastExtractedData?.通知书名称;
                    // The rule engine's status always wins when it returns one. The ComboBox
                    // status is used only as a fallback under overwrite, and otherwise the stored
                    // status is kept.
                    var recompute = StatusRuleEngine.Apply(latestNoticeName ?? "", target.案件状态, _lastExtractedData);
                    if (recompute.新状态 != null)
                    {
                        target.案件状态 = recompute.新状态;
                    }
                    else if (overwrite && PatentStatusComboBox.SelectedItem != null)
                    {
                        target.案件状态 = PatentStatusComboBox.SelectedItem.ToString()!;
                    }
                    target.更新时间 = DateTime.Now;

                    // Applicant and inventor changes are staged on the same context before the
                    // single SaveChangesAsync, so they are committed together with the field
                    // updates.
                    await PatentPeopleUpdater.UpdateAsync(db, applicationNumber,
                        ParseApplicants(ApplicantsTextBox.Text),
                        ParseApplicants(InventorsTextBox.Text));

                    await db.SaveChangesAsync();
                    IsAdded = true;
                    System.Windows.MessageBox.Show($"专利 {applicationNumber} 已更新", "成功",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    // Notice archiving runs only after the database save has succeeded and the
                    // success message has been shown. Its own failure only warns.
                    await SaveNoticeIfRequestedAsync();

                    DialogResult = true;
                    Close();
                }
            }
            finally
            {
                scope.Dispose();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("更新专利失败：" + ex.Message, "错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    #endregion

    #region 按钮事件处理

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Closes with DialogResult false. IsAdded stays false unless a save has already succeeded.
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// 若操作人填写了代理机构/代理师，静默记录供后续直接更新时回填（失败忽略，不阻断专利添加）
    /// </summary>
    private async Task SaveAgencyInfoIfNeededAsync(string applicationNumber)
    {
        // Typed agency and agent values take precedence. Extracted values are used only when the
        // extracted application number equals the saved one exactly, so data from a PDF belonging
        // to another patent is not attached. When neither source yields anything, no scope is
        // opened.
        try
        {
            var agency = AgencyTextBox.Text.Trim();
            var agents = SplitNames(AgentsTextBox.Text);
            // 回退：申请号一致时使用 PDF 自动提取出的代理信息
            var data = _lastExtractedData;
            var agencyCand = agency.Length > 0 ? agency :
                (data != null && data.申请号 == applicationNumber ? data.代理机构 : null);
            var agentsCand = agents.Count > 0 ? agents :
                (data != null && data.申请号 == applicationNumber ? data.代理师 : new List<string>());
            if (string.IsNullOrWhiteSpace(agencyCand) && agentsCand.Count == 0) return;
            var scope = ((App)Application.Current).Services.CreateScope();
            try
            {
                var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
                await AgencyDataService.RecordFromExtractionAsync(db, applicationNumber, agencyCand, agentsCand);
                // Any exception in this method, including this save, is reported as a warning and
                // does not undo the patent that was already added.
                await db.SaveChangesAsync();
            }
            finally { scope.Dispose(); }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("代理信息记录失败（不影响专利保存）：" + ex.Message, "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Unlike ParseApplicants, this also splits on line breaks and drops repeated names while
    /// keeping first-seen order. For example, "A、B\nA" gives ["A", "B"].
    /// </summary>
    private static List<string> SplitNames(string text)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (var p in text.Split(new[] { '、', ',', '，', ';', '；', '\r', '\n' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var t = p.Trim();
            if (t.Length > 0 && !list.Contains(t)) list.Add(t);
        }
        return list;
    }

    /// <summary>
    /// 添加专利成功后，若勾选“保存通知书”则把本次抽取结果同步归档到通知书管理
    /// </summary>
    private async Task SaveNoticeIfRequestedAsync()
    {
        // A null (indeterminate) checkbox state counts as checked. Without an extraction there is
        // nothing to archive.
        if (!(SaveNoticeCheckBox.IsChecked ?? true)) return;
        var data = _lastExtractedData;
        if (data == null) return;
        // 公开公告是题录+摘要，不是通知书，不落通知库
        if (data.通知书名称 == "公开公告文本") return;
        try
        {
            var scope = ((App)Application.Current).Services.CreateScope();
            try
            {
                var noticeService = scope.ServiceProvider.GetRequiredService<IOfficeNoticeImportService>();
                // Only the file name of the source PDF is passed, not its full path. The status
                // text changes only when the service reports that the notice was saved.
                bool saved = await noticeService.SaveNoticeFromPatentAsync(data, _currentPdfPath != null ? System.IO.Path.GetFileName(_currentPdfPath) : null);
                if (saved)
                {
                    StatusDropText.Text = "专利已保存，通知书已同步归档到通知书清单。";
                }
            }
            finally
            {
                scope.Dispose();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("通知书同步归档失败（不影响专利保存）：" + ex.Message, "提示",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// 添加按钮点击事件
    /// </summary>
    private async void AddButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // 验证输入
        var validationErrors = ValidateInput();
        // All validation messages are shown together, and no database work starts while any
        // remain.
        if (validationErrors.Count > 0)
        {
            System.Windows.MessageBox.Show("请修正以下问题：\n\n" + string.Join("\n", validationErrors),
                "验证失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The number is trimmed and uppercased here, the same way ValidateInput checks it, so
            // the lookup key and the stored key match what was validated.
            string applicationNumber = ApplicationNumberTextBox.Text.Trim().ToUpper();
            var scope = ((App)Application.Current).Services.CreateScope();
            try
            {
                var patentService = scope.ServiceProvider.GetRequiredService<IPatentService>();

                var existing = await patentService.GetPatentByNumberAsync(applicationNumber);
                // An existing number switches to the update flow, and the add path ends there.
                // HandleExistingPatentAsync opens its own scope while this one stays open until
                // the finally block.
                if (existing != null)
                {
                    await HandleExistingPatentAsync(existing, applicationNumber);
                    return;
                }

                var patent = CreatePatent(applicationNumber);
                bool success = await patentService.AddPatentAsync(patent);

                if (success)
                {
                    IsAdded = true;
                    System.Windows.MessageBox.Show($"专利 {applicationNumber} 添加成功！", "成功",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);

                    // Agency recording runs before notice archiving, and each reports its own
                    // failure as a warning. The window closes with DialogResult true either way.
                    await SaveAgencyInfoIfNeededAsync(applicationNumber);
                    await SaveNoticeIfRequestedAsync();
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // A false return from AddPatentAsync keeps the window open so the input can be
                    // retried.
                    System.Windows.MessageBox.Show("添加专利失败，请稍后重试", "错误",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            finally
            {
                scope.Dispose();
            }
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"添加专利失败：{ex.Message}", "错误",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    #endregion

    #region 数据验证

    /// <summary>
    /// 验证输入数据
    /// </summary>
    private List<string> ValidateInput()
    {
        // Every check runs and adds its message, so several problems are reported at once rather
        // than only the first.
        var errors = new List<string>();
        var today = DateTime.Today;

        // 验证申请号
        string patentNumber = ApplicationNumberTextBox.Text.Trim().ToUpper();
        if (string.IsNullOrWhiteSpace(patentNumber))
        {
            errors.Add("• 申请号不能为空");
        }
        else if (patentNumber.Length != 13)
        {
            errors.Add("• 申请号必须是13位（含校验位）");
        }
        else if (!PatentNumberValidator.Validate(patentNumber))
        {
            errors.Add("• 申请号校验位错误，请检查输入");
        }

        // 验证申请日
        if (!ApplicationDatePicker.SelectedDate.HasValue)
        {
            errors.Add("• 申请日不能为空");
        }
        else if (ApplicationDatePicker.SelectedDate.Value > today)
        {
            errors.Add("• 申请日不能晚于今天");
        }

        // 验证公开日（仅发明专利）
        string patentType = PatentTypeTextBox.Text;
        // Publication dates are checked only for "发明", because other types have the publication
        // fields disabled and cleared.
        if (PublicationDatePicker.SelectedDate.HasValue && patentType == "发明")
        {
            if (PublicationDatePicker.SelectedDate.Value > today)
            {
                errors.Add("• 公开日不能晚于今天");
            }
            if (ApplicationDatePicker.SelectedDate.HasValue &&
                PublicationDatePicker.SelectedDate.Value <= ApplicationDatePicker.SelectedDate.Value)
            {
                errors.Add("• 公开日应晚于申请日");
            }
        }

        // 验证公告日
        if (AnnouncementDatePicker.SelectedDate.HasValue)
        {
            if (AnnouncementDatePicker.SelectedDate.Value > today)
            {
                errors.Add("• 公告日不能晚于今天");
            }
            if (ApplicationDatePicker.SelectedDate.HasValue &&
                AnnouncementDatePicker.SelectedDate.Value <= ApplicationDatePicker.SelectedDate.Value)
            {
                errors.Add("• 公告日应晚于申请日");
            }
            // For inventions that have a publication date, the announcement must also come
            // strictly after it.
            if (patentType == "发明" && PublicationDatePicker.SelectedDate.HasValue &&
                AnnouncementDatePicker.SelectedDate.Value <= PublicationDatePicker.SelectedDate.Value)
            {
                errors.Add("• 公告日应晚于公开日");
            }
        }

        // 验证年度
        int? planStartYear = GetSelectedYear(PlanStartYearComboBox);
        int? planEndYear = GetSelectedYear(PlanEndYearComboBox);

        // Dropdown items start at 1, so this guards only values that arrive by other routes.
        if (planStartYear.HasValue && planStartYear.Value < 1)
        {
            errors.Add("• 缴费起始年度必须大于等于1");
        }

        if (planStartYear.HasValue && planEndYear.HasValue && planStartYear.Value > planEndYear.Value)
        {
            errors.Add("• 缴费起始年度不能大于缴费结束年度");
        }

        DateTime appDate = ApplicationDatePicker.SelectedDate ?? today;
        // An empty or unrecognized type falls back to the 20-year limit. For example, with "实用新型"
        // an end year of 12 exceeds the limit of 10 and is rejected.
        int maxYears = GetMaxProtectionYears(patentType, appDate);
        if (planEndYear.HasValue && planEndYear.Value > maxYears)
        {
            errors.Add($"• 缴费结束年度不能超过{maxYears}（{patentType}最大保护年限）");
        }

        return errors;
    }

    /// <summary>
    /// 获取选中的年份
    /// </summary>
    private int? GetSelectedYear(System.Windows.Controls.ComboBox comboBox)
    {
        // The year lists hold boxed ints plus one empty string. The empty string fails
        // int.TryParse and counts as no year.
        if (comboBox.SelectedItem == null) return null;

        if (comboBox.SelectedItem is int year) return year;

        if (comboBox.SelectedItem is string strYear && int.TryParse(strYear, out int result))
            return result;

        return null;
    }

    /// <summary>
    /// 根据专利类型和申请日返回最大保护年度
    /// </summary>
    private static int GetMaxProtectionYears(string patentType, DateTime applicationDate)
    {
        // Invention 20 years, utility model 10, design 10 or 15 depending on whether the
        // application date falls before DesignPatentExtensionDate. Anything else, including an
        // empty type, gets 20.
        return patentType switch
        {
            "发明" => 20,
            "实用新型" => 10,
            "外观设计" => applicationDate < DesignPatentExtensionDate ? 10 : 15,
            _ => 20
        };
    }

    #endregion

    #region 数据创建

    /// <summary>
    /// 创建专利实体对象（含附属表数据）
    /// </summary>
    private CnPatentBibliography CreatePatent(string applicationNumber)
    {
        // The type is recomputed from the number rather than read from the type box. The
        // application date is assumed non-null because ValidateInput has already rejected an empty
        // one.
        string patentType = PatentNumberValidator.GetPatentType(applicationNumber);
        var applicationDate = ApplicationDatePicker.SelectedDate!.Value;

        var patent = new CnPatentBibliography
        {
            申请号 = applicationNumber,
            申请日 = applicationDate,
            公开号 = GetNullIfEmpty(PublicationNumberTextBox.Text),
            公开日 = PublicationDatePicker.SelectedDate,
            公告号 = GetNullIfEmpty(AnnouncementNumberTextBox.Text),
            公告日 = AnnouncementDatePicker.SelectedDate,
            专利类型 = patentType,
            专利名称 = GetNullIfEmpty(PatentNameTextBox.Text),
            案件状态 = PatentStatusComboBox.SelectedItem?.ToString() ?? "专利权维持",
            首年年度 = int.TryParse(FirstYearTextBox.Text.Trim(), out var fy) ? fy : null,
            CpqueryId = CpqueryHelper.NormalizeId(CpqueryIdTextBox.Text),
            备注 = GetNullIfEmpty(PatentRemarkTextBox.Text),
            创建时间 = DateTime.Now,
            更新时间 = DateTime.Now
        };

        // ---- 申请人 ----
        string applicantsText = ApplicantsTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(applicantsText))
        {
            // Every applicant row gets the same fee ratio, supervision flag and remark. 申请人序号
            // follows input order starting at 1.
            var applicantList = ParseApplicants(applicantsText);
            decimal feeReductionRatio = GetFeeReductionRatio();
            // A null (indeterminate) supervision checkbox counts as checked.
            bool isSupervision = IsSupervisionCheckBox.IsChecked ?? true;
            string? appRemark = GetNullIfEmpty(ApplicantRemarkTextBox.Text);
            // Without a payer selection, the first applicant is the payer. The payer flag is set
            // by name equality, so a name entered twice marks both rows.
            string? payerName = PayerComboBox.SelectedItem as string ?? applicantList.FirstOrDefault();

            for (int i = 0; i < applicantList.Count; i++)
            {
                patent.申请人列表.Add(new CnPatentApplicant
                {
                    申请号 = applicationNumber,
                    申请人 = applicantList[i],
                    申请人序号 = i + 1,
                    变更次序 = 0,   // 初始申请人
                    费减 = feeReductionRatio,
                    是否监管 = isSupervision,
                    是否为缴费人 = applicantList[i] == payerName,
                    备注 = appRemark,
                    创建时间 = DateTime.Now
                });
            }
        }

        // ---- 发明人 ----
        string inventorsText = InventorsTextBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(inventorsText))
        {
            // Inventors use the same separators as applicants and are numbered from 1 in input
            // order.
            var inventorList = ParseApplicants(inventorsText);
            for (int i = 0; i < inventorList.Count; i++)
            {
                patent.发明人列表.Add(new CnPatentInventor
                {
                    申请号 = applicationNumber,
                    发明人 = inventorList[i],
                    发明人序号 = (byte)(i + 1),
                    变更次序 = 0
                });
            }
        }

        // ---- 自动生成年度计划 ----
        // 仅在选择了缴费起始年度时生成
        int? genPlanStartYear = GetSelectedYear(PlanStartYearComboBox);
        if (genPlanStartYear.HasValue)
        {
            // 缴费结束年度默认等于该专利类型＋申请日判定的最大年限
            int maxYears = GetMaxProtectionYears(patentType, applicationDate);
            int genEndYear = GetSelectedYear(PlanEndYearComboBox) ?? maxYears;
            decimal feeReductionRatio = GetFeeReductionRatio();
            string? annuityRemark = GetNullIfEmpty(AnnuityRemarkTextBox.Text);

            // Rows run from the start year to the end year inclusive. For example, start 3 with
            // end 10 gives 8 rows, years 3 to 10, each due and carrying the same fee ratio and
            // remark. A start above the end produces no rows, though validation already rejects
            // that case.
            for (int year = genPlanStartYear.Value; year <= genEndYear; year++)
            {
                patent.年度计划列表.Add(new AnnuityYearPlan
                {
                    申请号 = applicationNumber,
                    年度 = year,
                    是否应缴 = true,
                    费减 = feeReductionRatio,
                    备注 = annuityRemark
                });
            }
        }

        return patent;
    }

    /// <summary>
    /// 解析申请人/发明人字符串（支持全角/半角分隔符）
    /// </summary>
    private List<string> ParseApplicants(string applicantString)
    {
        // Splits on the full-width and half-width separators in ApplicantSeparators, trims each
        // part and drops empty ones. Duplicates and order are kept as entered.
        if (string.IsNullOrWhiteSpace(applicantString))
            return new List<string>();

        return applicantString.Split(ApplicantSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
    }

    /// <summary>
    /// 获取缴费人减缴系数，未选择返回null（此时按1.0计算）
    /// </summary>
    private decimal? GetFeeReductionRatioOrNull()
    {
        // The ratio comes from the selected ComboBoxItem's Tag string, parsed by decimal.TryParse
        // with the current culture. For example, Tag "0.15" gives 0.15. No selection, a non-string
        // Tag or an unparsable value gives null.
        if (FeeReductionComboBox.SelectedItem is System.Windows.Controls.ComboBoxItem selected)
        {
            if (selected.Tag is string strRatio && decimal.TryParse(strRatio, out decimal ratioVal))
                return ratioVal;
        }
        return null;
    }

    private decimal GetFeeReductionRatio()
    {
        // With no usable selection, a ratio of 1.0 is used.
        return GetFeeReductionRatioOrNull() ?? 1.0m;
    }

    /// <summary>
    /// 如果字符串为空则返回null
    /// </summary>
    private static string? GetNullIfEmpty(string value)
    {
        // Whitespace-only input becomes null. Any other value is trimmed before it is stored.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    #endregion
}
