/*
 * WPF dialog that either creates a new agency master record or edits an existing one, depending on
 * which constructor is used. In edit mode the Loaded handler fills the text boxes from the stored
 * row. Save_Click checks that the name is present and unique, then creates or updates the row,
 * turns blank optional fields into nulls, and saves. The load and the save each open their own DI
 * scope, so they never share a DbContext or its tracked entities.
 */
using System.Windows;
using CnPatentManager.Data;
using CnPatentManager.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager.Views
{
    /// <summary>
    /// 新建 / 编辑代理机构主数据窗口。
    /// 传入 agencyId 时进入编辑模式（加载已有机构）；无参数时进入新建模式。
    /// </summary>
    public partial class AgencyEditWindow : Window
    {
        /// <summary>
        /// Null means new mode; only the int constructor sets it, and both handlers branch on it.
        /// </summary>
        private readonly int? _agencyId;

        /// <summary>
        /// 新建模式。
        /// </summary>
        public AgencyEditWindow()
        {
            InitializeComponent();
            // The handler is attached in both constructors, but in new mode it returns at once.
            Loaded += AgencyEditWindow_Loaded;
        }

        /// <summary>
        /// 编辑模式。
        /// </summary>
        public AgencyEditWindow(int agencyId)
        {
            InitializeComponent();
            _agencyId = agencyId;
            Title = "编辑机构";
            Loaded += AgencyEditWindow_Loaded;
        }

        /// <summary>
        /// 仅在编辑模式下加载已有数据，新建模式无需任何动作。
        /// </summary>
        private async void AgencyEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_agencyId == null)
            {
                return;
            }

            try
            {
                // Disposing the scope at the end of the block also disposes the DbContext it
                // resolved.
                using (var scope = ((App)Application.Current).Services.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();
                    var agency = await db.代理机构主数据.FindAsync(_agencyId);
                    if (agency == null)
                    {
                        ErrorText.Text = "未找到该机构，可能已被删除。";
                        return;
                    }

                    NameTextBox.Text = agency.代理机构;
                    // Null optional columns are shown as empty boxes, which EmptyToNull turns back
                    // into null on save.
                    AgencyTextBox.Text = agency.Agency ?? string.Empty;
                    CodeTextBox.Text = agency.机构代码 ?? string.Empty;
                    LeaderTextBox.Text = agency.负责人 ?? string.Empty;
                    AbbrTextBox.Text = agency.缩写 ?? string.Empty;
                    CreditCodeTextBox.Text = agency.统一社会信用代码 ?? string.Empty;
                    AddressTextBox.Text = agency.地址 ?? string.Empty;
                    BankAccountTextBox.Text = agency.银行账号 ?? string.Empty;
                    BankNameTextBox.Text = agency.开户行 ?? string.Empty;
                    RemarkTextBox.Text = agency.备注 ?? string.Empty;
                }
            }
            catch (System.Exception ex)
            {
                ErrorText.Text = "加载失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 保存机构：
        /// - 机构名称为必填（去空白后校验）；
        /// - 新建时查重机构名称（去空白后相等即视为重复）；
        /// - 编辑时排除自身后再查重；
        /// - 新建时以当前时间作为创建时间；
        /// - 提交 DbContext.SaveChanges 写入；
        /// - 保存成功后关闭窗口（DialogResult=true）。
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;

            // The trimmed value is what gets checked and stored, so "  ABC  " is saved as "ABC"
            // and treated as a duplicate of an existing "ABC".
            string name = NameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                ErrorText.Text = "代理机构名称为必填项。";
                return;
            }

            try
            {
                using (var scope = ((App)Application.Current).Services.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

                    // 名称查重：编辑模式排除自身
                    var exists = await db.代理机构主数据
                        .AnyAsync(a => a.代理机构 == name &&
                                       (_agencyId == null || a.Id != _agencyId));
                    // In new mode the Id condition holds for every row, so any row with the same
                    // name counts. In edit mode the row's own Id is excluded, so saving with the
                    // name unchanged is allowed.
                    if (exists)
                    {
                        ErrorText.Text = "已存在同名机构“" + name + "”，机构名称需唯一。";
                        return;
                    }

                    CnAgency agency;
                    if (_agencyId == null)
                    {
                        agency = new CnAgency
                        {
                            代理机构 = name,
                            创建时间 = System.DateTime.Now,
                        };
                        db.代理机构主数据.Add(agency);
                    }
                    else
                    {
                        // The row is fetched again through this scope's context so that the
                        // changes below are tracked and written by SaveChangesAsync.
                        agency = await db.代理机构主数据.FindAsync(_agencyId.Value);
                        if (agency == null)
                        {
                            ErrorText.Text = "未找到该机构，可能已被删除。";
                            return;
                        }
                        agency.代理机构 = name;
                    }

                    // This runs in both modes, so clearing a box in edit mode writes NULL to that
                    // column.
                    agency.Agency = EmptyToNull(AgencyTextBox.Text);
                    agency.机构代码 = EmptyToNull(CodeTextBox.Text);
                    agency.负责人 = EmptyToNull(LeaderTextBox.Text);
                    agency.缩写 = EmptyToNull(AbbrTextBox.Text);
                    agency.统一社会信用代码 = EmptyToNull(CreditCodeTextBox.Text);
                    agency.地址 = EmptyToNull(AddressTextBox.Text);
                    agency.银行账号 = EmptyToNull(BankAccountTextBox.Text);
                    agency.开户行 = EmptyToNull(BankNameTextBox.Text);
                    agency.备注 = EmptyToNull(RemarkTextBox.Text);

                    await db.SaveChangesAsync();
                    // This line is reached only after a successful save; when the window was
                    // opened with ShowDialog, setting it closes the window and returns true to the
                    // caller.
                    DialogResult = true;
                }
            }
            catch (System.Exception ex)
            {
                // On failure the window stays open with the entered values, so the user can
                // correct them and try again.
                ErrorText.Text = "保存失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 空字符串 / 全空白 → null，便于在数据库中以 NULL 而非空串存储。
        /// </summary>
        private static string EmptyToNull(string s)
        {
            // "  x " gives "x", while "   ", "" or null give null.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }
    }
}
