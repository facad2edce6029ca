/*
 * Creates or edits a single agent/contact under one agency. The constructor that is called picks
 * the mode: with an agency Id only it creates, and with an agent Id as well it edits. In edit
 * mode, Loaded fills the form from the stored record. Save trims and requires the name, rejects a
 * name already used in the same agency, then inserts or updates and sets DialogResult to true so
 * the caller reloads. Errors appear in ErrorText, and the dialog stays open.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CnPatentManager.Data;
using CnPatentManager.Models;

namespace CnPatentManager.Views;

/// <summary>
/// 代理师/联系人编辑窗口（《代理机构与代理师/联系人维护》—— 联系人维护）。
/// 新增模式：构造时传入机构 Id；编辑模式：构造时传入机构 Id + 代理师 Id。
/// 保存后 DialogResult = true。
/// </summary>
public partial class AgentEditWindow : Window
{
    private readonly int _agencyId;
    /// <summary>
    /// A null value means create mode. Both Loaded and Save branch on this field.
    /// </summary>
    private readonly int? _agentId;

    /// <summary>新增代理师/联系人（所属机构由机构 Id 决定）。</summary>
    public AgentEditWindow(int agencyId)
    {
        InitializeComponent();
        _agencyId = agencyId;
        Loaded += AgentEditWindow_Loaded;
    }

    /// <summary>编辑已有代理师/联系人。</summary>
    public AgentEditWindow(int agencyId, int agentId)
    {
        InitializeComponent();
        _agencyId = agencyId;
        _agentId = agentId;
        Title = "编辑代理师/联系人";
        Loaded += AgentEditWindow_Loaded;
    }

    private async void AgentEditWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_agentId == null) return;   // 新增模式：表单留空
        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

            var agent = await db.代理师主数据.FindAsync(_agentId.Value);
            // If the record is missing, the form stays blank and Save would report the same "not
            // found" message.
            if (agent == null)
            {
                ErrorText.Text = "未找到该人员，可能已被删除。";
                return;
            }

            NameTextBox.Text = agent.姓名;
            // Null columns are shown as empty text. EmptyToNull turns empty text back into null on
            // save.
            EmailTextBox.Text = agent.邮箱 ?? string.Empty;
            CertTextBox.Text = agent.资格证号 ?? string.Empty;
            LicenseTextBox.Text = agent.执业证号 ?? string.Empty;
            MobileTextBox.Text = agent.手机 ?? string.Empty;
            PhoneTextBox.Text = agent.固定电话 ?? string.Empty;
            ActiveCheckBox.IsChecked = agent.是否在职;
            WriterCheckBox.IsChecked = agent.是否为撰写代理师;
            SignerCheckBox.IsChecked = agent.是否为签名代理师;
            RemarkTextBox.Text = agent.备注 ?? string.Empty;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"加载失败：{ex.Message}";
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Clears the message from the previous attempt, so only errors from this click are shown.
        ErrorText.Text = string.Empty;

        // Trimming makes " 张三 " save as "张三", and a name of only spaces fails the required check.
        var name = NameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ErrorText.Text = "姓名为必填项。";
            return;
        }

        try
        {
            using var scope = ((App)Application.Current).Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<PatentDbContext>();

            // 同一机构内代理师/联系人同名去重（排除自身，编辑模式）。
            bool dup = await db.代理师主数据.AnyAsync(a =>
                a.代理机构Id == _agencyId && a.姓名 == name
                && (_agentId == null || a.Id != _agentId));
            if (dup)
            {
                ErrorText.Text = $"该机构下已存在同名人员“{name}”。";
                return;
            }

            CnAgencyAgent agent;
            if (_agentId == null)
            {
                agent = new CnAgencyAgent
                {
                    代理机构Id = _agencyId,
                    姓名 = name,
                    创建时间 = DateTime.Now
                };
                db.代理师主数据.Add(agent);
            }
            else
            {
                // The record is loaded in this scope so that its changes are tracked and written
                // by SaveChangesAsync. The agency id of an existing record is not changed.
                agent = await db.代理师主数据.FindAsync(_agentId.Value);
                if (agent == null)
                {
                    ErrorText.Text = "未找到该人员，可能已被删除。";
                    return;
                }
                agent.姓名 = name;
            }

            agent.邮箱 = EmptyToNull(EmailTextBox.Text);
            agent.资格证号 = EmptyToNull(CertTextBox.Text);
            agent.执业证号 = EmptyToNull(LicenseTextBox.Text);
            agent.手机 = EmptyToNull(MobileTextBox.Text);
            agent.固定电话 = EmptyToNull(PhoneTextBox.Text);
            // "!= false" treats an indeterminate (null) checkbox as active, while writer and
            // signer require an explicit true. For example, if all three are null, the result is
            // 在职 true, 撰写 false and 签名 false.
            agent.是否在职 = ActiveCheckBox.IsChecked != false;
            agent.是否为撰写代理师 = WriterCheckBox.IsChecked == true;
            agent.是否为签名代理师 = SignerCheckBox.IsChecked == true;
            agent.备注 = EmptyToNull(RemarkTextBox.Text);

            await db.SaveChangesAsync();
            // Setting DialogResult on a window opened with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"保存失败：{ex.Message}";
        }
    }

    private static string? EmptyToNull(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
