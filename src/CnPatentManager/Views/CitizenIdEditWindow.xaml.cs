/*
 * Runs a modal dialog that adds or edits a 身份证号 record (ChinaCitizenID) with a name and an
 * 18-character number. Input to the number box is limited to digits, with X allowed only as the
 * 18th character, through three layers: PreviewTextInput for typed characters, the Pasting handler
 * for clipboard text, and a deferred clean-up queued from TextChanged. Every number change runs
 * ChinaCitizenIdValidator.Validate, switches the hint, ok and error panels, fills the read-only
 * birth and gender boxes, and enables Save only when the name is non-blank and the last result is
 * valid. Save validates again, then uses a fresh DI scope and PatentDbContext to update the record
 * that already holds the number, update the edited record, or add a new one.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CnPatentManager.Data;
using CnPatentManager.Models;
using CnPatentManager.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 身份证号_TB 的新增/编辑窗口：录入姓名与中国二代身份证 18 位号码，出生日期和性别由号码自动校验与带出。
    /// </summary>
    public partial class CitizenIdEditWindow : Window
    {
        /// <summary>
        /// Null means add mode; otherwise Save targets the record with this Id.
        /// </summary>
        private readonly ChinaCitizenID? _editing;
        /// <summary>
        /// Holds the most recent validation result, or null while the number box is empty;
        /// UpdateSaveState reads it.
        /// </summary>
        private ChinaCitizenIdValidator.Result? _lastResult;
        /// <summary>
        /// Allows at most one queued clean-up at a time, even when TextChanged fires again,
        /// including for the clean-up's own Text assignment.
        /// </summary>
        private bool _normalizeQueued;

        /// <summary>保存成功（无论新增还是编辑）后置为 true。</summary>
        public bool IsSaved { get; private set; }

        /// <summary>新增模式。</summary>
        public CitizenIdEditWindow() : this(null) { }

        /// <summary>
        /// 编辑模式：<paramref name="editing"/> 为要编辑的现有记录；
        /// 传 null 时等价于新增模式。
        /// </summary>
        public CitizenIdEditWindow(ChinaCitizenID? editing)
        {
            InitializeComponent();
            _editing = editing;

            if (_editing == null)
            {
                Title = "新增身份证号";
            }
            else
            {
                Title = "编辑身份证号";
                NameBox.Text = _editing.姓名;
                IdBox.Text = _editing.身份证号码;
            }
            // Runs once so the panels and the Save button match the prefilled values in edit mode,
            // or show the empty hint in add mode.
            ValidateNow();

            Loaded += (_, _) =>
            {
                NameBox.Focus();
                NameBox.SelectAll();
            };
        }

        // ====================================================================
        // 输入过滤 & 实时校验
        // ====================================================================

        private void IdBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The clean-up is deferred at Background priority instead of editing Text inside its
            // own TextChanged. Its Text assignment raises TextChanged again, but CleanId then
            // returns the same string, so the cycle stops.
            if (!_normalizeQueued)
            {
                _normalizeQueued = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _normalizeQueued = false;
                    var cur = IdBox.Text ?? string.Empty;
                    var cleaned = CleanId(cur);
                    if (cleaned != cur)
                    {
                        var caret = IdBox.CaretIndex;
                        IdBox.Text = cleaned;
                        // The caret is clamped to the shorter text; for example, a caret at 19
                        // becomes 18 when the text is cleaned to 18 characters.
                        IdBox.CaretIndex = Math.Min(cleaned.Length, Math.Max(0, caret));
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            // This validates the raw text at once; if a clean-up rewrites the text, the
            // TextChanged it raises validates the cleaned text.
            ValidateNow();
        }

        private void IdBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var current = IdBox.Text ?? string.Empty;
            // remaining is the length the text will have once the typed input replaces the
            // selection. For example, 17 digits with no selection gives 17, so 'x' is accepted and
            // a following digit is refused at 18.
            var remaining = current.Remove(IdBox.SelectionStart, Math.Min(IdBox.SelectionLength, current.Length - IdBox.SelectionStart)).Length;
            foreach (var ch in e.Text)
            {
                if (ch >= '0' && ch <= '9')
                {
                    if (remaining >= 18) { e.Handled = true; return; }
                    remaining++;
                    continue;
                }
                if (ch == 'x' || ch == 'X')
                {
                    // An X is allowed only as the 18th character. Any refused character blocks the
                    // whole composition, including valid characters before it.
                    if (remaining != 17) { e.Handled = true; return; }
                    remaining++;
                    continue;
                }
                e.Handled = true;
                return;
            }
        }

        private void IdBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-string or empty data pastes normally, and so does text that is already clean;
            // the deferred clean-up still trims any overflow.
            if (e.DataObject.GetData(typeof(string)) is not string pasted || pasted.Length == 0) return;
            var cleaned = CleanId(pasted);
            if (cleaned == pasted) return;
            // A paste with no usable characters is cancelled outright.
            if (cleaned.Length == 0) { e.CancelCommand(); return; }

            e.CancelCommand();
            var insertAt = Math.Min(IdBox.SelectionStart, (IdBox.Text ?? string.Empty).Length);
            var cur = IdBox.Text ?? string.Empty;
            var merged = cur.Remove(insertAt, Math.Min(IdBox.SelectionLength, cur.Length - insertAt)).Insert(insertAt, cleaned);
            // The cleaned paste replaces the selection, and the result is cleaned again because
            // together they can exceed 18 or put X in the wrong place. For example, 10 digits plus
            // a pasted "1234-5678-9" gives 9 new digits, 19 in total, cut to 18.
            var normalized = CleanId(merged);
            IdBox.Text = normalized;
            IdBox.CaretIndex = Math.Min(normalized.Length, insertAt + cleaned.Length);
        }

        /// <summary>
        /// Keeps digits up to 18 and keeps x or X only when exactly 17 characters have been kept,
        /// writing it as uppercase X; everything else is dropped. For example, 17 digits followed
        /// by "x9" becomes 17 digits plus "X", and the 9 is dropped.
        /// </summary>
        private static string CleanId(string raw)
        {
            var sb = new StringBuilder(18);
            var src = raw ?? string.Empty;
            for (int i = 0; i < src.Length; i++)
            {
                char ch = src[i];
                if (ch >= '0' && ch <= '9')
                {
                    if (sb.Length < 18) sb.Append(ch);
                }
                else if (ch == 'x' || ch == 'X')
                {
                    if (sb.Length == 17) sb.Append('X');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A name change only re-evaluates Save; the number is not revalidated.
        /// </summary>
        private void NameBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSaveState();

        private void ValidateNow()
        {
            var idNo = IdBox.Text?.Trim() ?? string.Empty;
            if (idNo.Length == 0)
            {
                _lastResult = null;
                HintBorder.Visibility = Visibility.Visible;
                OkBorder.Visibility = Visibility.Collapsed;
                ErrBorder.Visibility = Visibility.Collapsed;
                BirthBox.Text = string.Empty;
                GenderBox.Text = string.Empty;
                UpdateSaveState();
                return;
            }

            var r = ChinaCitizenIdValidator.Validate(idNo);
            _lastResult = r;
            if (r.Valid)
            {
                HintBorder.Visibility = Visibility.Collapsed;
                OkBorder.Visibility = Visibility.Visible;
                ErrBorder.Visibility = Visibility.Collapsed;
                OkText.Text = $"校验通过 · 出生日期 {r.出生日期:yyyy-MM-dd} · 性别 {r.性别}";

                // 自动带出：出生日期 = 校验算法从号码算出的值（只读）；性别 = 算出值（只读）
                BirthBox.Text = r.出生日期?.ToString("yyyy-MM-dd") ?? string.Empty;
                GenderBox.Text = r.性别 ?? string.Empty;
            }
            else
            {
                HintBorder.Visibility = Visibility.Collapsed;
                OkBorder.Visibility = Visibility.Collapsed;
                ErrBorder.Visibility = Visibility.Visible;
                // This assumes the validator always sets Reason when Valid is false.
                ErrText.Text = r.Reason!;

                BirthBox.Text = string.Empty;
                GenderBox.Text = string.Empty;
            }
            UpdateSaveState();
        }

        private void UpdateSaveState()
        {
            // Guards calls that arrive before SaveButton is connected, which can happen when
            // events fire while InitializeComponent is still loading the XAML.
            if (SaveButton == null) return;
            var nameOk = !string.IsNullOrWhiteSpace(NameBox.Text);
            SaveButton.IsEnabled = nameOk && _lastResult?.Valid == true;
        }

        // ====================================================================
        // 保存
        // ====================================================================

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Save checks the name and the number again instead of relying on the button's enabled
            // state.
            var name = NameBox.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                MessageBox.Show("请填写姓名。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                NameBox.Focus();
                return;
            }

            var idNo = IdBox.Text?.Trim() ?? string.Empty;
            var r = ChinaCitizenIdValidator.Validate(idNo);
            if (!r.Valid)
            {
                MessageBox.Show($"身份证号不合法：{r.Reason}", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                IdBox.Focus();
                return;
            }

            try
            {
                using var scope = ((App)Application.Current).Services.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

                var dup = await db.身份证号.FirstOrDefaultAsync(x => x.身份证号码 == idNo);
                // In edit mode, if a different record already owns the number, the save stops and
                // nothing is written.
                if (_editing != null && dup != null && dup.Id != _editing.Id)
                {
                    MessageBox.Show(
                        $"身份证号 {idNo} 已存在于另一条记录（{dup.姓名}）。\n\n" +
                        "请改用该人的记录进行编辑，或换一个身份证号；本次未做任何修改。",
                        "号码冲突", MessageBoxButton.OK, MessageBoxImage.Warning);
                    IdBox.Focus();
                    IdBox.SelectAll();
                    return;
                }

                // This branch comes first: in add mode an existing record with the same number is
                // updated instead of a duplicate being added, and in edit mode dup can only be the
                // edited record itself.
                if (dup != null)
                {
                    dup.姓名 = name;
                    dup.出生日期 = r.出生日期;
                    dup.性别 = r.性别;
                }
                else if (_editing != null)
                {
                    // The record is reloaded by Id through this scope's context instead of
                    // changing the object passed in; if no row with that Id exists, a new one is
                    // added.
                    var entity = await db.身份证号.FirstOrDefaultAsync(x => x.Id == _editing.Id);
                    if (entity != null)
                    {
                        entity.姓名 = name;
                        entity.身份证号码 = idNo;
                        entity.出生日期 = r.出生日期;
                        entity.性别 = r.性别;
                    }
                    else
                    {
                        db.身份证号.Add(NewEntity(name, idNo, r));
                    }
                }
                else
                {
                    db.身份证号.Add(NewEntity(name, idNo, r));
                }
                // One SaveChangesAsync commits whichever branch ran; on failure the window stays
                // open with IsSaved still false.
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            IsSaved = true;
            // Setting DialogResult throws InvalidOperationException when the window was not opened
            // with ShowDialog, so the window falls back to a plain Close.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }

        private static ChinaCitizenID NewEntity(string name, string idNo, ChinaCitizenIdValidator.Result r) => new()
        {
            姓名 = name,
            身份证号码 = idNo,
            出生日期 = r.出生日期,
            性别 = r.性别,
        };

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same fallback as Save when the window is not modal.
            try { DialogResult = false; } catch (InvalidOperationException) { Close(); }
        }
    }
}
