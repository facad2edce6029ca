/*
 * Manages the patent databases that live on the local SQL Server LocalDB instance, each stored in
 * a data file with the .cnpatdb extension. Every operation opens its own connection to master from
 * GetMasterConnectionString and disposes it before returning, so no connection or other state is
 * shared between calls. CreateDatabase and RestoreDatabase place data files as <name>.cnpatdb
 * beside <name>_log.ldf. DetachDatabase leaves the file in single-user mode, and
 * AttachDatabaseFile switches it back to multi-user after attaching. ResolveDatabaseFromArgs turns
 * a command-line file path or bare name into an open-able database name, and
 * RegisterFileAssociation makes the shell pass .cnpatdb paths to the program.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;

namespace CnPatentManager.Services;

/// <summary>
/// 数据库实例（.cnpatdb）管理。
/// 每个"专利库"是一个独立的 SQL Server 数据库（LocalDB 实例 mssqllocaldb）；
/// .cnpatdb 文件是它的数据文件（.mdf），直接用 .cnpatdb 扩展名双击即可打开。
/// 支持的操作：新建、浏览、挂接（附加已有 .mdf）、备份（.bak）、还原、卸载/删除。
/// </summary>
public static class DatabaseManager
{
    /// <summary>LocalDB 实例名（随 SQL Server Express LocalDB 自带）。</summary>
    public const string LocalDbServer = @"(localdb)\mssqllocaldb";

    /// <summary>专利库数据文件扩展名。</summary>
    public const string DataFileExtension = ".cnpatdb";

    /// <summary>SQL Server 真实数据文件扩展名。</summary>
    public const string SqlServerDataFileExtension = ".mdf";

    /// <summary>日志文件扩展名。</summary>
    public const string LogFileExtension = ".ldf";

    /// <summary>Windows 文件关联 ProgId（双击 .cnpatdb 时由它启动程序）。</summary>
    public const string ProgId = "CnPatentManager.cnpatdb";

    /// <summary>旧版的 .cpam 指针文件扩展名（仅用于识别并清理旧关联）。</summary>
    private const string LegacyPointerExtension = ".cpam";

    /// <summary>master 库连接串（负责创建/挂接/备份/还原数据库）。</summary>
    public static string GetMasterConnectionString() =>
        @"Server=" + LocalDbServer + ";Database=master;Trusted_Connection=True;TrustServerCertificate=True";

    /// <summary>某个专利库的连接串。</summary>
    public static string GetConnectionString(string databaseName) =>
        @"Server=" + LocalDbServer + ";Database=" + databaseName + ";Trusted_Connection=True;MultipleActiveResultSets=true;TrustServerCertificate=True";

    /// <summary>列出实例上的用户数据库（排除系统库）。</summary>
    public static List<string> ListDatabases()
    {
        var list = new List<string>();
        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // database_id 1 to 4 are the system databases master, tempdb, model and msdb, so the
        // filter keeps only user databases.
        cmd.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name";
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
                list.Add(reader.GetString(0));
        }
        return list;
    }

    /// <summary>
    /// Name matching ignores case, so "patents" matches an existing "Patents"; every call runs a
    /// full query against master.
    /// </summary>
    public static bool DatabaseExists(string databaseName) =>
        ListDatabases().Contains(databaseName, StringComparer.OrdinalIgnoreCase);

    /// <summary>实例上用户数据库到其主数据文件（.mdf）路径的映射。</summary>
    public static Dictionary<string, string> GetDatabasePaths()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // mf.type = 0 keeps only data (ROWS) files, so log files never appear in the map; a
        // database with several data files keeps the path of the last row read for it.
        cmd.CommandText = @"SELECT db.name, mf.physical_name
                            FROM sys.databases db
                            JOIN sys.master_files mf ON mf.database_id = db.database_id AND mf.type = 0
                            WHERE db.database_id > 4
                            ORDER BY db.name";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            map[reader.GetString(0)] = reader.GetString(1);
        return map;
    }

    /// <summary>
    /// 新建专利库。优先建在实例默认数据目录，失败则落到 SQL Server 默认路径。
    /// </summary>
    public static void CreateDatabase(string databaseName)
    {
        if (string.IsNullOrWhiteSpace(databaseName))
            throw new ArgumentException("数据库名称不能为空");
        // Rejects any whitespace and the characters - . ; [ ], so "my db" and "a.b" throw while
        // "专利_2024" passes; this also keeps ']' out of the bracketed name used below.
        if (databaseName.Any(c => char.IsWhiteSpace(c) || c is '-' or '.' or ';' or '[' or ']'))
            throw new ArgumentException("数据库名称只能包含中英文、数字和下划线，且不能以数字开头");

        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();

        // When the instance reports no default data directory, the explicit-file attempt is
        // skipped and only the plain CREATE DATABASE below runs.
        string? datadir = GetInstanceDefaultDataPath(conn);
        if (!string.IsNullOrWhiteSpace(datadir))
        {
            try
            {
                // Single quotes are doubled because the name and both file paths are embedded
                // inside N'...' literals; for example O'Neil becomes O''Neil.
                string quotedName = databaseName.Replace("'", "''");
                using var cmd = conn.CreateCommand();
                // For name "专利A" and data directory D:\Data this creates D:\Data\专利A.cnpatdb with
                // logical name 专利A, plus D:\Data\专利A_log.ldf with logical name 专利A_log.
                cmd.CommandText = $"CREATE DATABASE [{databaseName}] ON\n" +
                                  $"    (NAME = N'{quotedName}', FILENAME = N'{Path.Combine(datadir, databaseName + DataFileExtension).Replace("'", "''")}')\n" +
                                  $"    LOG ON (NAME = N'{quotedName}_log', FILENAME = N'{Path.Combine(datadir, databaseName + "_log" + LogFileExtension).Replace("'", "''")}')";
                cmd.ExecuteNonQuery();
                return;
            }
            catch (SqlException)
            {
                // 回退默认路径
            }
        }

        // Reached when there is no data directory or the explicit-file CREATE raised a
        // SqlException; here SQL Server picks the file names and locations itself.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = $"CREATE DATABASE [{databaseName}]";
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>实例默认数据目录。</summary>
    public static string? GetInstanceDefaultDataPath(SqlConnection conn)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            // SERVERPROPERTY returns sql_variant; casting it to nvarchar makes ExecuteScalar yield
            // a string, and a NULL result becomes DBNull, which "as string" turns into null.
            cmd.CommandText = "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(4000))";
            var value = cmd.ExecuteScalar() as string;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (SqlException)
        {
            return null;
        }
    }

    /// <summary>
    /// 挂接已有数据文件，数据库名称取自文件名；常规挂接失败时尝试重建日志后挂接。
    /// 返回挂接后的数据库名称。
    /// </summary>
    public static string AttachDatabaseFile(string dataFilePath)
    {
        if (!File.Exists(dataFilePath))
            throw new FileNotFoundException("数据库文件不存在", dataFilePath);

        string full = Path.GetFullPath(dataFilePath);

        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();

        // 已存在同名数据库，直接复用
        string attachedName = Path.GetFileNameWithoutExtension(full);
        using (var exists = conn.CreateCommand())
        {
            exists.CommandText = "SELECT COUNT(*) FROM sys.databases WHERE name = @n";
            exists.Parameters.AddWithValue("@n", attachedName);
            // If a database with this name exists, it is returned without checking whether it uses
            // the same file.
            if ((int)(exists.ExecuteScalar() ?? 0) > 0)
                return attachedName;
        }

        // Doubling ']' keeps a file name such as "a]b" inside the brackets as [a]]b].
        string safeName = attachedName.Replace("]", "]]");
        string filePath = full.Replace("'", "''");
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"CREATE DATABASE [{safeName}] ON (FILENAME = N'{filePath}') FOR ATTACH";
            cmd.ExecuteNonQuery();
        }
        catch
        {
            try
            {
                using var cmd = conn.CreateCommand();
                // ATTACH_REBUILD_LOG lets the data file attach when its log file is absent or
                // unusable by creating a new log; if this also fails, both errors are replaced by
                // one InvalidOperationException.
                cmd.CommandText = $"CREATE DATABASE [{safeName}] ON (FILENAME = N'{filePath}') FOR ATTACH_REBUILD_LOG";
                cmd.ExecuteNonQuery();
            }
            catch
            {
                throw new InvalidOperationException(
                    $"无法挂接数据库文件“{Path.GetFileName(full)}”：\n" +
                    "可能不是有效的 SQL Server 数据库文件、文件被占用，或本机已存在同名数据库。");
            }
        }

        // 卸载前设的 SINGLE_USER 存在文件里：挂接后恢复多用户，程序的并发连接才能打开
        using (var multiUser = conn.CreateCommand())
        {
            // Must run after the attach because the SINGLE_USER flag is stored in the data file;
            // without it other connections opened by the program would be refused.
            multiUser.CommandText = $"ALTER DATABASE [{safeName}] SET MULTI_USER";
            multiUser.ExecuteNonQuery();
        }
        return attachedName;
    }

    /// <summary>卸载（detach）并让实例停止占用该文件。</summary>
    public static void DetachDatabase(string databaseName)
    {
        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back open transactions and disconnects other
        // sessions first, since sp_detach_db fails while the database is in use; the name goes to
        // sp_detach_db as a parameter, not as a bracketed identifier.
        cmd.CommandText = "ALTER DATABASE [" + databaseName.Replace("]", "]]") + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC sp_detach_db @dbname = @n";
        cmd.Parameters.AddWithValue("@n", databaseName);
        cmd.ExecuteNonQuery();
    }

    /// <summary>删除数据库（同时删除数据文件）；不删除文件时仅卸载。</summary>
    public static void DropDatabase(string databaseName, bool deleteFiles)
    {
        string safeName = databaseName.Replace("]", "]]");
        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // DROP DATABASE removes the data and log files from disk, while the false branch does the
        // same detach as DetachDatabase and leaves the files in place.
        if (deleteFiles)
        {
            cmd.CommandText = $"ALTER DATABASE [{safeName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{safeName}];";
            cmd.ExecuteNonQuery();
            return;
        }
        cmd.CommandText = "ALTER DATABASE [" + safeName + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; EXEC sp_detach_db @dbname = @n";
        cmd.Parameters.AddWithValue("@n", databaseName);
        cmd.ExecuteNonQuery();
    }

    public static void BackupDatabase(string databaseName, string bakPath)
    {
        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        // WITH INIT overwrites any backup sets already in the target file, so the .bak holds only
        // this backup; the path is interpreted by the LocalDB server process on this machine.
        cmd.CommandText = "BACKUP DATABASE [" + databaseName.Replace("]", "]]") + "] TO DISK = @path WITH INIT";
        cmd.Parameters.AddWithValue("@path", bakPath);
        cmd.ExecuteNonQuery();
    }

    public static void RestoreDatabase(string bakPath)
    {
        if (!File.Exists(bakPath))
            throw new FileNotFoundException("备份文件不存在", bakPath);

        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();

        string databaseName;
        string dataLogical = string.Empty;
        string logLogical = string.Empty;
        using (var header = conn.CreateCommand())
        {
            // 数据库名称只在 HEADERONLY 的结果里；逻辑文件名取自 FILELISTONLY
            header.CommandText = "RESTORE HEADERONLY FROM DISK = @path";
            header.Parameters.AddWithValue("@path", bakPath);
            using var reader = header.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException("无法读取备份文件内容，可能不是有效的 SQL Server 备份。");
            // The restored database takes the name recorded in the backup, not one derived from
            // the .bak file name.
            databaseName = (string)reader["DatabaseName"];
        }
        using (var info = conn.CreateCommand())
        {
            info.CommandText = "RESTORE FILELISTONLY FROM DISK = @path";
            info.Parameters.AddWithValue("@path", bakPath);
            using var reader = info.ExecuteReader();
            if (!reader.Read())
                throw new InvalidOperationException("无法读取备份文件内容，可能不是有效的 SQL Server 备份。");
            // Each row is one file in the backup; type D rows set the data logical name, type L
            // rows set the log logical name, and other types are ignored.
            do
            {
                var logicalName = (string)reader["LogicalName"];
                var type = (string)reader["Type"];
                if (type == "D") dataLogical = logicalName;
                else if (type == "L") logLogical = logicalName;
            } while (reader.Read());
        }

        // When the server reports no default data directory, the path falls back to the
        // mssqllocaldb instance folder under the user's local application data.
        string instancePath = GetInstanceDefaultDataPath(conn)
                              ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  "Microsoft", "Microsoft SQL Server Local DB", "Instances", "mssqllocaldb");
        string restoreFiles = string.Empty;
        // MOVE relocates each file so the data file is restored as <DatabaseName>.cnpatdb and the
        // log as <DatabaseName>_log.ldf; with no logical name of that kind the clause is left out.
        if (!string.IsNullOrEmpty(dataLogical))
            restoreFiles += $", MOVE N'{dataLogical.Replace("'", "''")}' TO N'{Path.Combine(instancePath, databaseName + DataFileExtension).Replace("'", "''")}'";
        if (!string.IsNullOrEmpty(logLogical))
            restoreFiles += $", MOVE N'{logLogical.Replace("'", "''")}' TO N'{Path.Combine(instancePath, databaseName + "_log" + LogFileExtension).Replace("'", "''")}'";

        // WITH REPLACE allows overwriting a database that already exists with the same name on the
        // instance.
        string sql = "RESTORE DATABASE [" + databaseName.Replace("]", "]]") + "] FROM DISK = @path WITH REPLACE" + restoreFiles;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@path", bakPath);
        cmd.ExecuteNonQuery();
    }

    /// <summary>查询数据库主数据文件（.mdf）与日志文件（.ldf）的实际物理路径。</summary>
    public static (string DataFilePath, string LogFilePath) GetDatabaseFilePaths(string databaseName)
    {
        using var conn = new SqlConnection(GetMasterConnectionString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT mf.physical_name, mf.type
                            FROM sys.databases db
                            JOIN sys.master_files mf ON mf.database_id = db.database_id
                            WHERE db.name = @n AND mf.type IN (0, 1)";
        cmd.Parameters.AddWithValue("@n", databaseName);

        string dataPath = string.Empty;
        string logPath = string.Empty;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Type 0 is the data file and 1 the log; if the database does not exist both paths
            // stay empty strings rather than an exception being thrown.
            int type = Convert.ToInt32(reader.GetValue(1));
            var physicalName = reader.GetString(0);
            if (type == 0)
                dataPath = physicalName;
            else
                logPath = physicalName;
        }
        return (dataPath, logPath);
    }

    /// <summary>
    /// 解析命令行参数里第一个非开关参数为数据库名称。
    /// 可以是 .cnpatdb 数据文件（.mdf 也兼容），也可以是裸数据库名称。
    /// </summary>
    public static string? ResolveDatabaseFromArgs(string[] args)
    {
        // Skips blank arguments and switches beginning with "-", so for ["--debug",
        // "C:\x\库.cnpatdb"] the file path is chosen, and with no such argument the result is null.
        var first = args.FirstOrDefault(a => !string.IsNullOrWhiteSpace(a) && !a.StartsWith("-"));
        if (first == null)
            return null;

        // Any existing file other than a .cpam file is treated as a database file and attached,
        // and the attached name is returned.
        if (File.Exists(first))
        {
            // 旧的 .cpam 指针文件已不再使用
            if (first.EndsWith(LegacyPointerExtension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "这是旧版的 .cpam 指针文件，现版本已不再使用指针文件。\n\n" +
                    "请改为打开数据库文件本身（扩展名 .cnpatdb）：在「打开数据库」窗口用“打开数据库文件…”选择该库的 .cnpatdb 文件，旧的 .mdf 文件也可以直接选择。");

            return AttachDatabaseFile(first);
        }

        // Surrounding brackets are stripped, so "[专利A]" and "专利A" resolve to the same database.
        string name = first.Trim().Trim('[', ']');
        if (DatabaseExists(name))
            return name;

        throw new InvalidOperationException(
            $"数据库“{name}”不存在。请先在“新建数据库”中创建，或选择数据库文件。");
    }

    /// <summary>
    /// 把 .cnpatdb 关联到当前程序（HKCU，无需管理员权限，跟随用户）。
    /// 双击 .cnpatdb 文件时，系统会传入文件路径启动本程序。
    /// 可重复调用：每次调用都会刷新为当前 EXE 路径。顺便清理旧版本遗留的 .cpam 指针关联。
    /// </summary>
    public static void RegisterFileAssociation()
    {
        try
        {
            var exePath = Environment.ProcessPath
                          ?? System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (string.IsNullOrEmpty(exePath))
                return;

            // HKCU\Software\Classes\.cnpatdb has its default value set to the ProgId, which links
            // the extension to the open command registered next.
            using (var ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + DataFileExtension))
                ext.SetValue("", ProgId);

            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId + @"\shell\open\command"))
                key.SetValue("", "\"" + exePath + "\" \"%1\"");

            CleanupLegacyAssociation();
        }
        catch
        {
            // 注册表不可用时静默忽略，文件关联只是便利功能
        }
    }

    /// <summary>移除旧版本遗留的 .cpam 指针关联（仅清理本程序自己注册的条目）。</summary>
    private static void CleanupLegacyAssociation()
    {
        try
        {
            var hkcu = Registry.CurrentUser;
            using (var ext = hkcu.OpenSubKey(@"Software\Classes\" + LegacyPointerExtension, true))
            {
                var value = ext?.GetValue("") as string;
                // The default value is cleared only when it names one of these two ProgIds, so a
                // .cpam association pointing at another program is left alone.
                if (value == "CnPatentManager.Database" || value == "CnPatentManager.cpam")
                    ext!.DeleteValue("", false);
            }
            // With false as the second argument, DeleteSubKeyTree does not throw when the key is
            // absent, so repeated cleanup is harmless.
            hkcu.DeleteSubKeyTree(@"Software\Classes\CnPatentManager.Database", false);
            hkcu.DeleteSubKeyTree(@"Software\Classes\CnPatentManager.cpam", false);
        }
        catch
        {
            // 忽略清理失败
        }
    }
}
