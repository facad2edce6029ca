// SqlServerStandIn: stands in for SQL Server (LocalDB) for tests and tries on machines without it.
//
// The real PatentDbContext (model unchanged) runs on an in-memory SQLite connection. What SQLite
// lacks from the model's T-SQL is supplied here:
//   - TSqlFunctions: GETDATE(), LEN() and T-SQL LIKE (%, _, [..], [^..], case-insensitive),
//     registered on the connection;
//   - StandInMigrationsSqlGenerator: N'..' -> '..', nvarchar(max) -> nvarchar, index names made
//     unique across tables;
//   - IdentityInterceptor: IDENTITY-like values (MAX+1) for non-key int columns the model marks
//     ValueGeneratedOnAdd (tblCnPatentBibliography.Id, tblPaymentOrder.Id, tblAnnuityReceipt.Id).
// T-SQL views are not created by EnsureCreated; CreateContext runs the project's own three view
// patches that are plain SQL (vwReceiptsDetails, vwMissingReceipts, vwCnPatentCurrentApplicant).

using System.Runtime.CompilerServices;
using CnPatentManager.Data;
using CnPatentManager.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CnPatentManager.Stubs;

/// <summary>Creates PatentDbContext instances on in-memory SQLite standing in for SQL Server.</summary>
public static class SqlServerStandIn
{
    private static readonly ConditionalWeakTable<SqliteConnection, object> Prepared = new();

    /// <summary>
    /// A context on a fresh, open in-memory database with the schema (tables, seed data and the
    /// views vwReceiptsDetails, vwMissingReceipts, vwCnPatentCurrentApplicant) created.
    /// Disposing the context closes the connection and so drops the database.
    /// </summary>
    public static PatentDbContext CreateContext()
    {
        var connection = CreateConnection();
        var context = new PatentDbContext(CreateOptions(connection, contextOwnsConnection: true));
        EnsureSchema(context);
        return context;
    }

    /// <summary>
    /// A context on the given connection (e.g. a second context on the same database). Creates the
    /// schema if the database has none yet. The caller keeps ownership of the connection.
    /// </summary>
    public static PatentDbContext CreateContext(SqliteConnection connection)
    {
        var context = new PatentDbContext(CreateOptions(connection));
        EnsureSchema(context);
        return context;
    }

    /// <summary>An open in-memory SQLite connection with the T-SQL functions registered; no schema yet.</summary>
    public static SqliteConnection CreateConnection()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        Prepare(connection);
        return connection;
    }

    /// <summary>
    /// Options for PatentDbContext on the given connection, with the stand-in's services.
    /// Opens the connection if it is closed and registers the T-SQL functions on it.
    /// </summary>
    public static DbContextOptions<PatentDbContext> CreateOptions(SqliteConnection connection, bool contextOwnsConnection = false)
    {
        ArgumentNullException.ThrowIfNull(connection);
        if (connection.State != System.Data.ConnectionState.Open)
        {
            connection.Open();
        }
        Prepare(connection);

        return new DbContextOptionsBuilder<PatentDbContext>()
            .UseSqlite(connection, contextOwnsConnection)
            .ReplaceService<IMigrationsSqlGenerator, StandInMigrationsSqlGenerator>()
            .AddInterceptors(IdentityInterceptor.Instance)
            .Options;
    }

    private static void Prepare(SqliteConnection connection)
    {
        lock (Prepared)
        {
            if (Prepared.TryGetValue(connection, out _))
            {
                return;
            }
            TSqlFunctions.Register(connection);
            Prepared.Add(connection, new object());
        }
    }

    private static void EnsureSchema(PatentDbContext context)
    {
        try
        {
            if (context.Database.EnsureCreated())
            {
                DatabaseSchemaUpdater.EnsureReceiptsDetailsView(context);
                DatabaseSchemaUpdater.EnsureMissingReceiptsView(context);
                DatabaseSchemaUpdater.EnsureCurrentApplicantView(context);
            }
        }
        catch
        {
            context.Dispose();
            throw;
        }
    }
}
