using System.Text;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Sqlite.Migrations.Internal;
using Microsoft.EntityFrameworkCore.Update;

#pragma warning disable EF1001 // SqliteMigrationsSqlGenerator lives in an .Internal namespace

namespace CnPatentManager.Stubs;

/// <summary>
/// SQLite DDL generator that accepts the SQL Server flavoured bits of the model:
/// N'..' literals become '..', "(max)" column types lose the "(max)", and index names repeated
/// across tables (SQL Server scopes them per table, SQLite per database) get the table name appended;
/// decimal columns without a decimal(p,s) type get decimal(18,2), for NUMERIC affinity.
/// </summary>
public class StandInMigrationsSqlGenerator : SqliteMigrationsSqlGenerator
{
    private static readonly Regex MaxLength = new(@"\(\s*max\s*\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public StandInMigrationsSqlGenerator(
        MigrationsSqlGeneratorDependencies dependencies,
        IRelationalAnnotationProvider migrationsAnnotations)
        : base(dependencies, migrationsAnnotations)
    {
    }

    public override IReadOnlyList<MigrationCommand> Generate(
        IReadOnlyList<MigrationOperation> operations,
        IModel? model = null,
        MigrationsSqlGenerationOptions options = MigrationsSqlGenerationOptions.Default)
    {
        var indexTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var operation in operations)
        {
            Rewrite(operation, indexTables);
        }
        return base.Generate(operations, model, options);
    }

    private static void Rewrite(MigrationOperation operation, Dictionary<string, string> indexTables)
    {
        switch (operation)
        {
            case CreateTableOperation table:
                foreach (var column in table.Columns)
                {
                    RewriteColumn(column);
                }
                foreach (var check in table.CheckConstraints)
                {
                    check.Sql = DropNPrefix(check.Sql);
                }
                break;
            case ColumnOperation column: // AddColumnOperation, AlterColumnOperation
                RewriteColumn(column);
                break;
            case AddCheckConstraintOperation check:
                check.Sql = DropNPrefix(check.Sql);
                break;
            case CreateIndexOperation index:
                index.Filter = DropNPrefixOrNull(index.Filter);
                if (indexTables.TryGetValue(index.Name, out var firstTable))
                {
                    if (!string.Equals(firstTable, index.Table, StringComparison.OrdinalIgnoreCase))
                    {
                        index.Name = index.Name + "_" + index.Table;
                    }
                }
                else
                {
                    indexTables[index.Name] = index.Table;
                }
                break;
        }
    }

    private static void RewriteColumn(ColumnOperation column)
    {
        if (column.ColumnType is not null)
        {
            column.ColumnType = MaxLength.Replace(column.ColumnType, "");
        }
        // EF stores decimal as TEXT; a TEXT column would compare '360.0' < '1200.0' as text in
        // CHECK constraints. A decimal(p,s) type name gives NUMERIC affinity, so values are stored
        // and compared as numbers, as on SQL Server (whose default for decimal is decimal(18,2)).
        if ((column.ClrType == typeof(decimal) || column.ClrType == typeof(decimal?))
            && (column.ColumnType is null || string.Equals(column.ColumnType, "TEXT", StringComparison.OrdinalIgnoreCase)))
        {
            column.ColumnType = "decimal(18,2)";
        }
        column.ComputedColumnSql = DropNPrefixOrNull(column.ComputedColumnSql);
        column.DefaultValueSql = DropNPrefixOrNull(column.DefaultValueSql);
        if (column is AlterColumnOperation alter)
        {
            RewriteColumn(alter.OldColumn);
        }
    }

    private static string? DropNPrefixOrNull(string? sql) => sql is null ? null : DropNPrefix(sql);

    /// <summary>Turns T-SQL national string literals N'..' into plain '..' (outside other literals).</summary>
    public static string DropNPrefix(string sql)
    {
        var sb = new StringBuilder(sql.Length);
        bool inString = false;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (inString)
            {
                if (c == '\'')
                {
                    if (i + 1 < sql.Length && sql[i + 1] == '\'')
                    {
                        sb.Append("''");
                        i++;
                        continue;
                    }
                    inString = false;
                }
                sb.Append(c);
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''
                && (i == 0 || !IsIdentifierChar(sql[i - 1])))
            {
                continue; // drop the N; the quote starts the literal on the next turn
            }
            if (c == '\'')
            {
                inString = true;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';
}
