/*
 * Before each synchronous or asynchronous save, fills the non-key int or long generated-on-add
 * columns of added entities that still hold 0, counting up from the larger of the table's MAX and
 * the highest explicit value among the added entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CnPatentManager.Stubs;

/// <summary>
/// IDENTITY stand-in for non-key integer columns the model marks ValueGeneratedOnAdd without a
/// default or computed SQL (here: Id of tblCnPatentBibliography, tblPaymentOrder, tblAnnuityReceipt).
/// SQLite only auto-numbers an INTEGER PRIMARY KEY, so before saving, each added entity whose such
/// property still holds 0 gets MAX(column)+1 (counting rows in the table and entities added alongside).
/// Only inserts made through SaveChanges are numbered; raw SQL INSERTs must give the value.
/// </summary>
public sealed class IdentityInterceptor : SaveChangesInterceptor
{
    public static IdentityInterceptor Instance { get; } = new();

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        if (eventData.Context is not null)
        {
            AssignValues(eventData.Context);
        }
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        if (eventData.Context is not null)
        {
            AssignValues(eventData.Context);
        }
        return ValueTask.FromResult(result);
    }

    private static void AssignValues(DbContext context)
    {
        var pending = new Dictionary<(string Table, string Column), List<PropertyEntry>>();
        var explicitMax = new Dictionary<(string Table, string Column), long>();

        foreach (var entry in context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added))
        {
            var table = entry.Metadata.GetTableName();
            if (table is null)
            {
                continue;
            }
            var storeObject = StoreObjectIdentifier.Table(table, entry.Metadata.GetSchema());
            foreach (var property in entry.Metadata.GetProperties().Where(IsIdentityLike))
            {
                var column = property.GetColumnName(storeObject);
                if (column is null)
                {
                    continue;
                }
                var key = (table, column);
                var propertyEntry = entry.Property(property.Name);
                var value = Convert.ToInt64(propertyEntry.CurrentValue ?? 0L);
                if (value == 0)
                {
                    if (!pending.TryGetValue(key, out var list))
                    {
                        pending[key] = list = new List<PropertyEntry>();
                    }
                    list.Add(propertyEntry);
                }
                else
                {
                    explicitMax[key] = Math.Max(explicitMax.GetValueOrDefault(key), value);
                }
            }
        }

        foreach (var ((table, column), entries) in pending)
        {
            var sql = $"SELECT COALESCE(MAX(\"{column}\"), 0) AS \"Value\" FROM \"{table}\"";
            // Numbering restarts from the current maximum, so after the highest rows are deleted
            // their values are handed out again, unlike SQL Server IDENTITY, which keeps counting
            // from its last value.
            long next = Math.Max(context.Database.SqlQueryRaw<long>(sql).AsEnumerable().Single(),
                                 explicitMax.GetValueOrDefault((table, column)));
            foreach (var propertyEntry in entries)
            {
                next++;
                propertyEntry.CurrentValue = Convert.ChangeType(next, propertyEntry.Metadata.ClrType);
            }
        }
    }

    private static bool IsIdentityLike(IProperty property) =>
        property.ValueGenerated == ValueGenerated.OnAdd
        && !property.IsPrimaryKey()
        && (property.ClrType == typeof(int) || property.ClrType == typeof(long))
        && property.FindAnnotation(RelationalAnnotationNames.DefaultValue) is null // GetDefaultValue() yields 0 when unset
        && property.GetDefaultValueSql() is null
        && property.GetComputedColumnSql() is null;
}
