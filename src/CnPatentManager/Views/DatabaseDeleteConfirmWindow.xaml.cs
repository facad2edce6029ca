/*
 * Asks the user to confirm deleting the named database. On confirm, DeleteFiles reports whether
 * the checkbox asked for the files to be removed too; Cancel leaves DeleteFiles false.
 */
using System.Windows;

namespace CnPatentManager.Views;

public partial class DatabaseDeleteConfirmWindow : Window
{
    public bool DeleteFiles { get; private set; }

    public DatabaseDeleteConfirmWindow(string databaseName)
    {
        InitializeComponent();
        DbNameText.Text = $"确定要删除数据库“{databaseName}”吗？";
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        DeleteFiles = DeleteFilesCheckBox.IsChecked ?? false;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
