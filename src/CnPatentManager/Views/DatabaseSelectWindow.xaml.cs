/*
 * Lets the user pick, create, attach, delete, export, back up or restore a database, and reports
 * the chosen name back to the window that opened it. Each action that changes the list reloads it
 * through RefreshDatabasesAsync, which keeps only entries whose data file exists on disk. Slow
 * DatabaseManager calls run on the thread pool via Task.Run, while controls and StatusText are
 * touched only after the awaits, back on the UI thread. Each path that picks a database sets
 * SelectedDatabaseName before setting DialogResult to true, so the opener should read the name
 * only after a true result.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CnPatentManager.Services;
using Microsoft.Win32;

namespace CnPatentManager.Views;

public partial class DatabaseSelectWindow : Window
{
    /// <summary>
    /// Backs the list box; each refresh clears and refills it in place rather than replacing it.
    /// </summary>
    private readonly ObservableCollection<DatabaseInfo> _databases = new();

    /// <summary>
    /// Set only right before DialogResult becomes true; after a false or null dialog result it
    /// stays unset.
    /// </summary>
    public string SelectedDatabaseName { get; private set; }

    public DatabaseSelectWindow()
    {
        InitializeComponent();
        Loaded += DatabaseSelectWindow_Loaded;
    }

    private async void DatabaseSelectWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RefreshDatabasesAsync();
    }

    /// <summary>
    /// Reloads the list sorted by database name and skips any name whose data file is missing. The
    /// list box is disabled during the load and re-enabled in finally. If reading the paths throws,
    /// the collection is never cleared, so the old entries stay and StatusText shows the error.
    /// </summary>
    private async Task RefreshDatabasesAsync()
    {
        try
        {
            DatabaseListBox.IsEnabled = false;
            var dbPaths = await Task.Run(() => DatabaseManager.GetDatabasePaths());
            _databases.Clear();
            foreach (var kvp in dbPaths.OrderBy(p => p.Key))
            {
                if (File.Exists(kvp.Value))
                {
                    _databases.Add(new DatabaseInfo { Name = kvp.Key, Path = kvp.Value });
                }
            }
            DatabaseListBox.ItemsSource = _databases;
            // Because the status is cleared here, any caller that wants a message after a refresh
            // must set it after awaiting this method.
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"读取数据库列表失败：{ex.Message}";
        }
        finally
        {
            DatabaseListBox.IsEnabled = true;
        }
    }

    private void OpenSelected_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseListBox.SelectedItem is DatabaseInfo info)
        {
            SelectedDatabaseName = info.Name;
            DialogResult = true;
            Close();
            return;
        }

        StatusText.Text = "请先在列表中选择一个数据库，或新建数据库。";
    }

    private void DatabaseListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DatabaseListBox.SelectedItem is DatabaseInfo info)
        {
            SelectedDatabaseName = info.Name;
            DialogResult = true;
            Close();
        }
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择数据库文件 (.cnpatdb)",
            Filter = "中国专利管理大师数据库 (*.cnpatdb)|*.cnpatdb|SQL Server 数据库文件 (*.mdf)|*.mdf|所有文件 (*.*)|*.*"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            StatusText.Text = "正在挂接数据库文件…";
            // The name returned for the attached file becomes the selection; if attaching throws,
            // the window stays open with the error shown.
            var name = DatabaseManager.AttachDatabaseFile(dialog.FileName);
            SelectedDatabaseName = name;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"挂接失败：{ex.Message}";
        }
    }

    private async void CreateNew_Click(object sender, RoutedEventArgs e)
    {
        var name = NewDatabaseTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "请输入新数据库名称。";
            return;
        }

        // Rejects names containing whitespace, '-', '.', ';', '[' or ']'; for example "my db" and
        // "a.b" fail here, while "专利_库" passes.
        if (name.Any(ch => char.IsWhiteSpace(ch) || ch is '-' or '.' or ';' or '[' or ']'))
        {
            StatusText.Text = "数据库名称只能包含中英文、数字和下划线，且不能以数字开头。";
            return;
        }

        // Checked before creating, so an existing name is sent back to the list to be opened
        // instead of being created again.
        if (DatabaseManager.DatabaseExists(name))
        {
            StatusText.Text = $"数据库“{name}”已存在，请直接选择打开。";
            return;
        }

        try
        {
            CreateNewButton.IsEnabled = false;
            StatusText.Text = $"正在创建数据库“{name}”…";

            // Creation runs off the UI thread. The button stays disabled until it finishes, and
            // finally re-enables it so a failed attempt can be retried.
            await Task.Run(() => DatabaseManager.CreateDatabase(name));

            SelectedDatabaseName = name;
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"创建失败：{ex.Message}";
        }
        finally
        {
            CreateNewButton.IsEnabled = true;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDatabasesAsync();
    }

    private async void DeleteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseListBox.SelectedItem is not DatabaseInfo info)
        {
            StatusText.Text = "请先在列表中选择要删除的数据库。";
            return;
        }

        // Owner places the dialog over this window; its DeleteFiles choice is read only after it
        // returns true.
        var confirm = new DatabaseDeleteConfirmWindow(info.Name) { Owner = this };
        if (confirm.ShowDialog() != true)
            return;

        try
        {
            StatusText.Text = confirm.DeleteFiles
                ? $"正在删除数据库“{info.Name}”及文件…"
                : $"正在从列表中移除数据库“{info.Name}”（文件保留）…";

            // The completion text below is written after the refresh, because
            // RefreshDatabasesAsync clears StatusText.
            await Task.Run(() => DatabaseManager.DropDatabase(info.Name, deleteFiles: confirm.DeleteFiles));
            await RefreshDatabasesAsync();

            StatusText.Text = confirm.DeleteFiles
                ? $"已删除数据库“{info.Name}”（含文件）。"
                : $"已移除数据库“{info.Name}”（文件已保留，可重新挂接打开）。";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"删除失败：{ex.Message}";
        }
    }

    private async void ExportSelected_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseListBox.SelectedItem is not DatabaseInfo info)
        {
            StatusText.Text = "请先在列表中选择要导出的数据库。";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "导出数据库为文件",
            Filter = "中国专利管理大师数据库 (*.cnpatdb)|*.cnpatdb|SQL Server 数据库文件 (*.mdf)|*.mdf",
            FileName = $"{info.Name}{DatabaseManager.DataFileExtension}"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            StatusText.Text = $"正在导出数据库“{info.Name}”…";

            var (dataFile, _) = await Task.Run(() => DatabaseManager.GetDatabaseFilePaths(info.Name));
            // This return comes before the detach, so the database is left attached.
            if (string.IsNullOrEmpty(dataFile))
            {
                StatusText.Text = "未能获取数据库文件路径。";
                return;
            }

            // SQL Server 挂接时对数据文件与日志文件加了独占锁，必须先从服务器分离，
            // 才能把 .mdf / .cnpatdb 复制出来。
            await Task.Run(() => DatabaseManager.DetachDatabase(info.Name));

            // Holds a reattach failure, so the export is still reported as done, with a warning
            // icon instead of an exception. A failure in the detach itself goes straight to the
            // outer catch, with no reattach attempt.
            string? reattachError = null;
            try
            {
                // If the copy throws, the finally still reattaches, and the exception then reaches
                // the outer catch, so no success box is shown.
                File.Copy(dataFile, dialog.FileName, overwrite: true);
            }
            finally
            {
                // 分离后立即重新挂接，保证本机数据库继续可用。
                try
                {
                    await Task.Run(() => DatabaseManager.AttachDatabaseFile(dataFile));
                }
                catch (Exception reattachEx)
                {
                    App.LogError($"导出后重新挂接数据库失败", reattachEx);
                    reattachError = reattachEx.Message;
                }
            }

            MessageBox.Show(
                $"已导出数据库文件（只需这一个文件）：\n{dialog.FileName}\n\n" +
                "对方安装本软件后，双击该文件即可打开对应数据库" +
                "（对方机器上缺少事务日志时，SQL Server 会自动重建，无需手工处理）。\n" +
                (reattachError == null
                    ? "本机数据库不受影响，已挂回原位置。"
                    : $"但本机数据库重新挂接失败（{reattachError}），请用“打开文件…”重新打开：\n{dataFile}"),
                "导出成功", MessageBoxButton.OK,
                reattachError == null ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // Reloads the list so it reflects the state after the reattach attempt.
            await RefreshDatabasesAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"导出失败：{ex.Message}";
        }
    }

    private async void BackupSelected_Click(object sender, RoutedEventArgs e)
    {
        if (DatabaseListBox.SelectedItem is not DatabaseInfo info)
        {
            StatusText.Text = "请先在列表中选择要备份的数据库。";
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "备份数据库",
            Filter = "SQL Server 备份文件 (*.bak)|*.bak",
            FileName = $"{info.Name}_{DateTime.Now:yyyyMMdd_HHmmss}.bak"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            StatusText.Text = $"正在备份数据库“{info.Name}”…";
            // No detach is done on this path, unlike the export above.
            await Task.Run(() => DatabaseManager.BackupDatabase(info.Name, dialog.FileName));
            StatusText.Text = $"备份完成：{dialog.FileName}";
            MessageBox.Show($"数据库“{info.Name}”已备份到：\n{dialog.FileName}", "备份成功",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"备份失败：{ex.Message}";
        }
    }

    private async void RestoreFromBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "从备份恢复数据库",
            Filter = "SQL Server 备份文件 (*.bak)|*.bak"
        };

        if (dialog.ShowDialog() != true)
            return;

        // Only an OK answer proceeds, since the prompt warns that a restore overwrites a database
        // of the same name.
        if (MessageBox.Show("将从备份恢复数据库（覆盖同名数据库）。\n\n确认继续？", "恢复确认",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        try
        {
            StatusText.Text = "正在恢复数据库…";
            await Task.Run(() => DatabaseManager.RestoreDatabase(dialog.FileName));
            // Refreshing is how the restored database shows up, because this window makes no
            // selection here and stays open.
            await RefreshDatabasesAsync();
            StatusText.Text = "数据库恢复完成。";
            MessageBox.Show("数据库已从备份恢复。", "恢复成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"恢复失败：{ex.Message}";
        }
    }

    /// <summary>
    /// List item for one database: Name is the key from the paths collection and Path is its data
    /// file, which was checked to exist when the item was built.
    /// </summary>
    public class DatabaseInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }
}
