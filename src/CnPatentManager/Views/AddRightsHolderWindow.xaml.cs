/*
 * Code-behind for a dialog that creates a new rights holder or edits an existing one, along with
 * its list of contacts. The form's text boxes and an ObservableCollection of ContactViewModel rows
 * hold the user's input. In edit mode, the existing entity and its contacts are copied into the
 * form, and two side tables track them: the original contact entities by Id, and the Ids of
 * removed contacts. On save, the input is validated, written back onto an entity, and passed to
 * IRightsHolderService from a fresh DI scope.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CnPatentManager.Services;
using CnPatentManager.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CnPatentManager.Views
{
    public partial class AddRightsHolderWindow : Window
    {
        /// <summary>
        /// Null selects add mode. Non-null selects edit mode, and the same instance is overwritten
        /// on save and passed to UpdateWithContactsAsync.
        /// </summary>
        private readonly RightsHolder? _editingRightsHolder;
        
        public AddRightsHolderWindow()
        {
            InitializeComponent();
            // _contacts is created by its field initializer before this body runs, so it is
            // non-null here, and later Add calls show up in the list through collection
            // notifications.
            ContactsItemsControl.ItemsSource = _contacts;
        }

        public AddRightsHolderWindow(RightsHolder rightsHolder)
        {
            InitializeComponent();
            _editingRightsHolder = rightsHolder;
            ContactsItemsControl.ItemsSource = _contacts;
            // Runs after ItemsSource is bound, so the contacts it adds appear through the
            // collection's change notifications.
            PopulateForEdit(rightsHolder);
        }

        /// <summary>
        /// 编辑模式下用现有权利人数据预填所有字段（含联系人）。
        /// </summary>
        private void PopulateForEdit(RightsHolder rh)
        {
            Title = "编辑权利人";
            AddButton.Content = "保存";

            // 主表字段
            CustomerNameTextBox.Text = rh.名称 ?? "";
            CustomerEnglishNameTextBox.Text = rh.Name ?? "";
            // Prefers 缩写 and falls back to 简称. Saving writes the same box back to both, so the
            // pair ends up equal. The same applies to the other two-source fields.
            AbbreviationTextBox.Text = rh.缩写 ?? rh.简称 ?? "";
            LegalRepresentativeTextBox.Text = rh.法定代表人 ?? rh.法人代表 ?? "";
            CreditCodeTextBox.Text = rh.统一社会信用代码 ?? "";
            TaxNumberTextBox.Text = rh.税号 ?? "";
            RegisterAddressTextBox.Text = rh.注册地址 ?? rh.地址 ?? "";
            OfficeAddressTextBox.Text = rh.办公地址 ?? "";
            PostalCodeTextBox.Text = rh.邮编 ?? rh.邮政编码 ?? "";
            PhoneTextBox.Text = rh.固定电话 ?? "";
            EmailTextBox.Text = rh.邮箱 ?? "";
            BankNameTextBox.Text = rh.开户行 ?? "";
            BankAccountTextBox.Text = rh.银行账号 ?? "";
            BankBranchNumberTextBox.Text = rh.开户行行号 ?? "";
            RemarkTextBox.Text = rh.备注 ?? "";

            // 联系人（记录原始 Id，保存时决定是更新还是新增）
            foreach (var c in rh.联系人列表)
            {
                // Uses the indexer rather than Add, so a repeated Id overwrites the earlier entry
                // instead of throwing.
                _originalContacts[c.Id] = c;
                _contacts.Add(new ContactViewModel
                {
                    Id = c.Id,
                    姓名 = c.姓名,
                    职位 = c.职位,
                    电话 = c.电话,
                    手机 = c.手机,
                    传真 = c.传真,
                    邮箱 = c.邮箱,
                    QQ = c.QQ,
                    微信 = c.微信,
                    是否默认联系人 = c.是否默认联系人,
                    是否在职 = c.是否在职,
                    备注 = c.备注
                });
            }
        }
        
        private ObservableCollection<ContactViewModel> _contacts = new ObservableCollection<ContactViewModel>();
        /// <summary>
        /// Set to true only after a save completes without an exception.
        /// </summary>
        public bool IsAdded { get; private set; } = false;

        // 在编辑模式下记录哪些已有联系人被“点 ×”删除了，保存时同步删除（否则子表删除不会落库）
        private readonly HashSet<int> _removedContactIds = new HashSet<int>();
        // 编辑模式下保留原始联系人实体，保存时据此更新（保留 创建时间 等审计字段）
        private readonly Dictionary<int, RightsHolderContact> _originalContacts = new Dictionary<int, RightsHolderContact>();

        private void AddContact_Click(object sender, RoutedEventArgs e)
        {
            // 允许一次添加一个空的用于录入
            if (_contacts.Count > 0 && _contacts.Last().IsEmpty)
            {
                MessageBox.Show("请先填写上一个联系人的信息后再添加新联系人。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Sets 是否在职 explicitly, matching the backing field's default of true.
            _contacts.Add(new ContactViewModel { 是否在职 = true });
        }

        private void RemoveContact_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must carry its row's ContactViewModel. Any other sender or Tag is
            // ignored.
            if (sender is Button btn && btn.Tag is ContactViewModel contactVM)
            {
                // 已入库的联系人（Id>0）记为待删除；新建但尚未保存的联系人直接移除即可
                if (contactVM.Id > 0)
                {
                    // New rows have Id 0 and have never been stored, so only stored rows need a
                    // pending delete. The HashSet ignores repeated Ids.
                    _removedContactIds.Add(contactVM.Id);
                }
                _contacts.Remove(contactVM);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // All problems are collected and shown in one message, so the user can fix everything
            // in a single pass.
            var validationErrors = ValidateInput();
            if (validationErrors.Count > 0)
            {
                MessageBox.Show("请检查以下问题：\n\n" + string.Join("\n", validationErrors), 
                    "验证失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // If the save throws, the window stays open with its input intact, IsAdded stays
                // false, and the error message is shown.
                await SaveRightsHolderAsync();
                IsAdded = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存权利人失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task SaveRightsHolderAsync()
        {
            // A new scope is created for each save, so the service and its dependencies are
            // disposed when this method returns.
            using var scope = ((App)Application.Current).Services.CreateScope();
            var rightsHolderService = scope.ServiceProvider.GetRequiredService<IRightsHolderService>();
            
            // 编辑模式：复用已有实体（保留 Id/创建时间 等）；新建：新实体
            var rightsHolder = _editingRightsHolder ?? new RightsHolder
            {
                创建时间 = DateTime.Now
            };

            // Trimmed but never turned into null. ValidateInput has already rejected a blank name.
            rightsHolder.名称 = CustomerNameTextBox.Text.Trim();
            rightsHolder.Name = GetNullIfEmpty(CustomerEnglishNameTextBox.Text);
            rightsHolder.缩写 = GetNullIfEmpty(AbbreviationTextBox.Text);
            // The abbreviation box fills both 缩写 and 简称. The legal representative, address and
            // postal code boxes are handled the same way below.
            rightsHolder.简称 = GetNullIfEmpty(AbbreviationTextBox.Text);
            rightsHolder.法定代表人 = GetNullIfEmpty(LegalRepresentativeTextBox.Text);
            rightsHolder.法人代表 = GetNullIfEmpty(LegalRepresentativeTextBox.Text);
            rightsHolder.统一社会信用代码 = GetNullIfEmpty(CreditCodeTextBox.Text);
            rightsHolder.税号 = GetNullIfEmpty(TaxNumberTextBox.Text);
            rightsHolder.注册地址 = GetNullIfEmpty(RegisterAddressTextBox.Text);
            rightsHolder.地址 = GetNullIfEmpty(RegisterAddressTextBox.Text);
            rightsHolder.办公地址 = GetNullIfEmpty(OfficeAddressTextBox.Text);
            rightsHolder.邮编 = GetNullIfEmpty(PostalCodeTextBox.Text);
            rightsHolder.邮政编码 = GetNullIfEmpty(PostalCodeTextBox.Text);
            rightsHolder.固定电话 = GetNullIfEmpty(PhoneTextBox.Text);
            rightsHolder.邮箱 = GetNullIfEmpty(EmailTextBox.Text);
            rightsHolder.开户行 = GetNullIfEmpty(BankNameTextBox.Text);
            rightsHolder.银行账号 = GetNullIfEmpty(BankAccountTextBox.Text);
            rightsHolder.开户行行号 = GetNullIfEmpty(BankBranchNumberTextBox.Text);
            rightsHolder.备注 = GetNullIfEmpty(RemarkTextBox.Text);

            // 联系人：有 Id 的沿用原实体（保留其创建时间）并更新；无 Id 的新建
            var contactsList = new List<RightsHolderContact>();
            foreach (var c in _contacts)
            {
                // Rows where every text field is blank are skipped, whatever their check boxes
                // say.
                if (c.IsEmpty) continue; // 空白行跳过，避免产生空联系人
                RightsHolderContact contact;
                // An existing entity is reused only if the Id is positive and was loaded in
                // PopulateForEdit. Any other row becomes a new entity stamped with the current
                // time.
                if (c.Id > 0 && _originalContacts.TryGetValue(c.Id, out var existing))
                {
                    contact = existing;
                }
                else
                {
                    contact = new RightsHolderContact { 创建时间 = DateTime.Now };
                }
                // Unlike the other fields, the name is stored as an empty string rather than null.
                contact.姓名 = c.姓名?.Trim() ?? string.Empty;
                contact.职位 = GetNullIfEmpty(c.职位);
                contact.电话 = GetNullIfEmpty(c.电话);
                contact.手机 = GetNullIfEmpty(c.手机);
                contact.传真 = GetNullIfEmpty(c.传真);
                contact.邮箱 = GetNullIfEmpty(c.邮箱);
                contact.QQ = GetNullIfEmpty(c.QQ);
                contact.微信 = GetNullIfEmpty(c.微信);
                contact.是否默认联系人 = c.是否默认联系人;
                contact.是否在职 = c.是否在职;
                contact.备注 = GetNullIfEmpty(c.备注);
                contactsList.Add(contact);
            }

            // The entity's contact list is replaced with the non-empty rows, in the order they
            // appear in the form.
            rightsHolder.联系人列表 = contactsList;

            if (_editingRightsHolder != null)
            {
                // 编辑模式：更新主表并同步联系人增删改
                await rightsHolderService.UpdateWithContactsAsync(rightsHolder, _removedContactIds);
            }
            else
            {
                // 新增模式：创建新权利人
                await rightsHolderService.AddAsync(rightsHolder);
            }
        }

        /// <summary>
        /// 保存前校验：名称必填；信用代码 18 位、邮编 6 位（与库表约束一致）；有内容的联系人须填姓名
        /// </summary>
        private List<string> ValidateInput()
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(CustomerNameTextBox.Text))
                errors.Add("请填写权利人名称");
            // Blank input becomes null and fails the pattern, so it passes. The length is measured
            // after trimming: " 123 " becomes "123", length 3, and is reported.
            if (GetNullIfEmpty(CreditCodeTextBox.Text) is { Length: not 18 })
                errors.Add("统一社会信用代码应为 18 位");
            if (GetNullIfEmpty(PostalCodeTextBox.Text) is { Length: not 6 })
                errors.Add("邮编应为 6 位");
            // Uses the same IsEmpty rule as the save loop, so a row that is skipped on save is
            // never flagged.
            if (_contacts.Any(c => !c.IsEmpty && string.IsNullOrWhiteSpace(c.姓名)))
                errors.Add("联系人姓名不能为空");
            // An empty list means the input is valid.
            return errors;
        }

        /// <summary>
        /// 空白字符串转 null（数据库按“空即 NULL”存储，避免残留空串）
        /// </summary>
        private static string? GetNullIfEmpty(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    }

    /// <summary>
    /// 联系人视图模型
    /// </summary>
    public class ContactViewModel : INotifyPropertyChanged
    {
        private string _姓名;
        private string _职位;
        private string _电话;
        private string _手机;
        private string _传真;
        private string _邮箱;
        private string _qq;
        private string _微信;
        /// <summary>
        /// Neither flag is part of IsEmpty, so a row with only check boxes set still counts as
        /// empty.
        /// </summary>
        private bool _是否默认联系人;
        /// <summary>
        /// New rows default to true, both here and in AddContact_Click.
        /// </summary>
        private bool _是否在职 = true;
        private string _备注;

        /// <summary>
        /// Zero for rows not yet stored, and positive for rows loaded in edit mode. This property
        /// raises no change notification.
        /// </summary>
        public int Id { get; set; }

        public string 姓名 
        { 
            get => _姓名; 
            // Every setter raises PropertyChanged even when the value is unchanged.
            set { _姓名 = value; OnPropertyChanged(nameof(姓名)); } 
        }

        public string 职位 
        { 
            get => _职位; 
            set { _职位 = value; OnPropertyChanged(nameof(职位)); } 
        }

        public string 电话 
        { 
            get => _电话; 
            set { _电话 = value; OnPropertyChanged(nameof(电话)); } 
        }

        public string 手机 
        { 
            get => _手机; 
            set { _手机 = value; OnPropertyChanged(nameof(手机)); } 
        }

        public string 传真 
        { 
            get => _传真; 
            set { _传真 = value; OnPropertyChanged(nameof(传真)); } 
        }

        public string 邮箱 
        { 
            get => _邮箱; 
            set { _邮箱 = value; OnPropertyChanged(nameof(邮箱)); } 
        }

        public string QQ 
        { 
            get => _qq; 
            set { _qq = value; OnPropertyChanged(nameof(QQ)); } 
        }

        public string 微信 
        { 
            get => _微信; 
            set { _微信 = value; OnPropertyChanged(nameof(微信)); } 
        }

        public bool 是否默认联系人 
        { 
            get => _是否默认联系人; 
            set { _是否默认联系人 = value; OnPropertyChanged(nameof(是否默认联系人)); } 
        }

        public bool 是否在职 
        { 
            get => _是否在职; 
            set { _是否在职 = value; OnPropertyChanged(nameof(是否在职)); } 
        }

        public string 备注 
        { 
            get => _备注; 
            set { _备注 = value; OnPropertyChanged(nameof(备注)); } 
        }

        /// <summary>
        /// 是否为空联系人（用户未填写任何信息）
        /// </summary>
        public bool IsEmpty =>
            string.IsNullOrWhiteSpace(姓名) &&
            string.IsNullOrWhiteSpace(职位) &&
            string.IsNullOrWhiteSpace(电话) &&
            string.IsNullOrWhiteSpace(手机) &&
            string.IsNullOrWhiteSpace(传真) &&
            string.IsNullOrWhiteSpace(邮箱) &&
            string.IsNullOrWhiteSpace(QQ) &&
            string.IsNullOrWhiteSpace(微信) &&
            string.IsNullOrWhiteSpace(备注);

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is read once with ?., so when no one is subscribed nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
