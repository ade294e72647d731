/*
 * Exercises DapperService's sync and async insert, update, get, get-all and execute calls, its raw
 * connection and its transactions. Each test disposes its own service, gets a fresh table and two
 * procedures from NewTable, and then drives the service in two ways. Calls that pass no
 * CommandType name a procedure, and calls that run SQL directly pass CommandType.Text. Calls that
 * take a transaction receive it as the tran argument or as the last positional argument.
 */
#pragma warning disable CS0618 // System.Data.SqlClient, which DapperService uses, is marked obsolete
using System.Data;
using System.Data.SqlClient;
using Dapper;
using EvreTix.Core.Common.DataConnector;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace EvreTix.Core.Common.Tests;

// Job 9: DapperService on the SQL Server stand-in (TDS on port 14330, SQLite behind it, stubs/up), so the SQL is
// SQLite's; each test makes its own table and procedures.
public class DapperServiceTests
{
    /// <summary>
    /// Row shape that Dapper maps result columns onto by name, so the Id and Name columns from the
    /// tables fill these properties.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Builds a new service from the "SqlServer" configuration section for each test; callers hold
    /// it in a using block so it is disposed at the end.
    /// </summary>
    private static DapperService NewService() =>
        new(TestSettings.Configuration.GetSection("SqlServer"), NullLogger<DapperService>.Instance);

    private static DynamicParameters Parms(object values) => new(values);

    // Makes table t with procedures t_add(@Name) -> new Id and t_get(@Id) -> row.
    private static string NewTable(DapperService db)
    {
        // The "N" format gives 32 hex digits with no hyphens, so the name is a valid identifier
        // and no two tests share a table.
        var t = $"t{Guid.NewGuid():N}";
        db.Execute($"CREATE TABLE {t} (Id INTEGER PRIMARY KEY, Name TEXT)", CommandType.Text);
        // The procedure ends by selecting last_insert_rowid(), which is the scalar that
        // Insert<long> hands back as the new Id.
        db.Execute($"CREATE PROCEDURE {t}_add AS INSERT INTO {t} (Name) VALUES (@Name); SELECT last_insert_rowid()", CommandType.Text);
        db.Execute($"CREATE PROCEDURE {t}_get AS SELECT Id, Name FROM {t} WHERE Id = @Id", CommandType.Text);
        return t;
    }

    [Fact]
    public void Sync_InsertUpdateGetExecute()
    {
        using var db = NewService();
        var t = NewTable(db);

        // On an empty table this first insert gets the lowest Id, which the ORDER BY Id check
        // below relies on.
        var id = db.Insert<long>($"{t}_add", Parms(new { Name = "first" }));
        // Runs the same insert as inline SQL, so the Text path of Insert is covered too.
        db.Insert<long>($"INSERT INTO {t} (Name) VALUES (@Name); SELECT last_insert_rowid()", Parms(new { Name = "second" }), CommandType.Text);
        // changes() reports the rows touched by the preceding UPDATE, so matching one Id yields 1.
        Assert.Equal(1, db.Update<int>($"UPDATE {t} SET Name = @Name WHERE Id = @Id; SELECT changes()",
            Parms(new { Name = "renamed", Id = id }), CommandType.Text));

        Assert.Equal("renamed", db.Get<Item>($"{t}_get", Parms(new { Id = id })).Name);
        // No row has Id -1, so Get is expected to return null rather than throw.
        Assert.Null(db.Get<Item>($"SELECT * FROM {t} WHERE Id = @Id", Parms(new { Id = -1 }), CommandType.Text));
        // The renamed first row sorts before "second" because ordering is by Id, not by Name.
        Assert.Equal(new[] { "renamed", "second" }, db.GetAll<Item>($"SELECT * FROM {t} ORDER BY Id", CommandType.Text).Select(x => x.Name));
        Assert.Single(db.GetAll<Item>($"{t}_get", Parms(new { Id = id })));

        db.Execute($"DELETE FROM {t} WHERE Id = @Id", Parms(new { Id = id }), CommandType.Text);
        Assert.Equal("second", db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text).Single().Name);
    }

    [Fact]
    public async Task Async_InsertUpdateGetExecute()
    {
        using var db = NewService();
        var t = NewTable(db);

        var id = await db.InsertAsync<long>($"{t}_add", Parms(new { Name = "first" }));
        // ExecuteAsync runs the inserting procedure but discards the Id that it selects.
        await db.ExecuteAsync($"{t}_add", Parms(new { Name = "second" }));
        Assert.Equal(1, await db.UpdateAsync<int>($"UPDATE {t} SET Name = @Name WHERE Id = @Id; SELECT changes()",
            Parms(new { Name = "renamed", Id = id }), CommandType.Text));

        Assert.Equal("renamed", (await db.GetAsync<Item>($"{t}_get", Parms(new { Id = id }))).Name);
        Assert.Equal(new[] { "renamed", "second" }, (await db.GetAllAsync<Item>($"SELECT * FROM {t} ORDER BY Id", CommandType.Text)).Select(x => x.Name));
        Assert.Single(await db.GetAllAsync<Item>($"{t}_get", Parms(new { Id = id })));

        // This overload takes the CommandType as its second argument because no parameters are
        // passed.
        await db.ExecuteAsync($"DELETE FROM {t}", CommandType.Text);
        Assert.Empty(await db.GetAllAsync<Item>($"SELECT * FROM {t}", CommandType.Text));
    }

    [Fact]
    public async Task GetDbconnection_OpensOnTheSameDatabase()
    {
        using var db = NewService();
        var t = NewTable(db);

        // The connection comes back closed, so the caller must open it, and the caller owns it
        // through await using.
        await using var connection = db.GetDbconnection();
        Assert.Equal(ConnectionState.Closed, connection.State);
        await connection.OpenAsync();
        // Dapper's own extension runs on this connection and bypasses the service entirely.
        await connection.ExecuteAsync($"INSERT INTO {t} (Name) VALUES (@Name)", new { Name = "direct" });

        // The row written through the raw connection is read back through the service, which shows
        // that both reach the same database.
        Assert.Equal("direct", db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text).Single().Name);
    }

    [Fact]
    public async Task Transaction_CommitKeepsAndCloseWithoutCommitDrops()
    {
        using var db = NewService();
        var t = NewTable(db);

        var tran = await db.CreateTransactionAsync();
        // Passing tran runs the insert on the transaction's connection.
        var id = await db.InsertAsync<long>($"{t}_add", Parms(new { Name = "kept" }), tran: tran);
        // A read inside the same transaction sees the insert before it is committed.
        Assert.Equal("kept", db.Get<Item>($"{t}_get", Parms(new { Id = id }), tran: tran).Name);
        await db.CommitTransactionAsync(tran);
        db.CloseAndDisposeTransaction(tran);

        tran = await db.CreateTransactionAsync();
        db.Execute($"{t}_add", Parms(new { Name = "dropped" }), tran: tran);
        // Inside the transaction both rows count: the committed "kept" row and the uncommitted
        // "dropped" row.
        Assert.Equal(2, db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text, tran).Count);
        // The transaction is closed without a commit, so the test expects the "dropped" insert to
        // disappear.
        db.CloseAndDisposeTransaction(tran);

        Assert.Equal("kept", db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text).Single().Name);
    }

    [Fact]
    public async Task Errors_ThrowSqlExceptionAndLeaveTheTransactionUsable()
    {
        using var db = NewService();
        var t = NewTable(db);

        // Calling a procedure that was never created surfaces as SqlException from the synchronous
        // Get.
        Assert.Throws<SqlException>(() => db.Get<Item>($"{t}_missing", Parms(new { Id = 1 })));
        await Assert.ThrowsAsync<SqlException>(() => db.GetAllAsync<Item>($"SELECT * FROM {t}_missing", CommandType.Text));

        // A failed call in a transaction leaves its connection open, so the work before it can still be committed.
        var tran = await db.CreateTransactionAsync();
        await db.ExecuteAsync($"{t}_add", Parms(new { Name = "kept" }), tran: tran);
        // The table has no Missing column, so this insert fails inside the open transaction.
        Assert.Throws<SqlException>(() => db.Execute($"INSERT INTO {t} (Missing) VALUES (1)", CommandType.Text, tran));
        await db.CommitTransactionAsync(tran);
        db.CloseAndDisposeTransaction(tran);

        Assert.Equal("kept", db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text).Single().Name);
    }
}
