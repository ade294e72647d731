/*
 * Runs MySQLDapperService against the MariaDB server configured under "MySql", covering its sync
 * and async insert, update, get and execute calls, transactions and the overload that takes a
 * connection name per call. NewTable gives every test its own uniquely named table with an add
 * procedure that returns the new id and a get procedure that returns a row, so tests never see
 * each other's rows. Calls that pass no CommandType are given procedure names, while plain SQL
 * passes CommandType.Text. A transaction is opened with CreateTransactionAsync, handed to each
 * call as tran, and ended by CloseAndDisposeTransaction, which drops anything not committed.
 */
using System.Data;
using Dapper;
using EvreTix.Core.Common.DataConnector;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace EvreTix.Core.Common.Tests;

// Job 10: MySQLDapperService on the Debian MariaDB (port 13306, stubs/up); each test makes its own table and procedures.
public class MySQLDapperServiceTests
{
    /// <summary>
    /// Row type that Dapper fills by matching column names to property names.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    private static MySQLDapperService NewService() =>
        new(TestSettings.Configuration.GetSection("MySql"), NullLogger<MySQLDapperService>.Instance);

    /// <summary>
    /// Dapper turns each public property of the anonymous object into a parameter of the same name.
    /// </summary>
    private static DynamicParameters Parms(object values) => new(values);

    // Makes table t with procedures t_add(name) -> id and t_get(id) -> row.
    private static string NewTable(MySQLDapperService db)
    {
        // "t" plus 32 hex digits gives a name that is unique per test and stays well inside the
        // identifier length limit, even with the "_add" suffix.
        var t = $"t{Guid.NewGuid():N}";
        db.Execute($"CREATE TABLE {t} (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50))", CommandType.Text);
        // The add procedure ends with a SELECT so the id comes back as a result row; the cast to
        // SIGNED gives a 64-bit integer to match Insert<long>.
        db.Execute($"CREATE PROCEDURE {t}_add(IN p_name VARCHAR(50)) BEGIN INSERT INTO {t} (Name) VALUES (p_name); "
            + "SELECT CAST(LAST_INSERT_ID() AS SIGNED); END", CommandType.Text);
        db.Execute($"CREATE PROCEDURE {t}_get(IN p_id INT) SELECT Id, Name FROM {t} WHERE Id = p_id", CommandType.Text);
        return t;
    }

    [Fact]
    public void Sync_InsertUpdateGetExecute()
    {
        using var db = NewService();
        var t = NewTable(db);

        var id = db.Insert<long>($"{t}_add", Parms(new { p_name = "first" }));
        // The trailing "SELECT 0" supplies the value Insert reads back when plain SQL has no id to
        // return.
        db.Insert<long>($"INSERT INTO {t} (Name) VALUES (@name); SELECT 0", Parms(new { name = "second" }), CommandType.Text);
        // ROW_COUNT() reports the rows changed by the UPDATE just before it, here 1, and Update
        // returns that value.
        Assert.Equal(1, db.Update<int>($"UPDATE {t} SET Name = @name WHERE Id = @id; SELECT ROW_COUNT()",
            Parms(new { name = "renamed", id }), CommandType.Text));

        Assert.Equal("renamed", db.Get<Item>($"{t}_get", Parms(new { p_id = id })).Name);
        // An id of -1 matches nothing, and Get returns null rather than throwing.
        Assert.Null(db.Get<Item>($"SELECT * FROM {t} WHERE Id = @id", Parms(new { id = -1 }), CommandType.Text));
        // Since "first" was renamed, ordering by Id puts the renamed row ahead of "second".
        Assert.Equal(new[] { "renamed", "second" }, db.GetAll<Item>($"SELECT * FROM {t} ORDER BY Id", CommandType.Text).Select(x => x.Name));
        Assert.Single(db.GetAll<Item>($"SELECT * FROM {t} WHERE Name = @name", Parms(new { name = "second" }), CommandType.Text));

        db.Execute($"DELETE FROM {t} WHERE Id = @id", Parms(new { id }), CommandType.Text);
        // One of the two rows was deleted, leaving one.
        Assert.Single(db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text));

        // The overload taking a connection string name reads through that connection.
        Assert.Equal("information_schema", db.GetAll<string>("SELECT DATABASE()", "Schema", null, CommandType.Text).Single());
    }

    [Fact]
    public async Task Async_InsertUpdateGetExecute()
    {
        using var db = NewService();
        var t = NewTable(db);

        var id = await db.InsertAsync<long>($"{t}_add", Parms(new { p_name = "first" }));
        // ExecuteAsync runs the add procedure and discards the id it returns.
        await db.ExecuteAsync($"{t}_add", Parms(new { p_name = "second" }));
        Assert.Equal(1, await db.UpdateAsync<int>($"UPDATE {t} SET Name = @name WHERE Id = @id; SELECT ROW_COUNT()",
            Parms(new { name = "renamed", id }), CommandType.Text));

        Assert.Equal("renamed", (await db.GetAsync<Item>($"{t}_get", Parms(new { p_id = id }))).Name);
        Assert.Equal(new[] { "renamed", "second" }, (await db.GetAllAsync<Item>($"SELECT * FROM {t} ORDER BY Id", CommandType.Text)).Select(x => x.Name));
        // GetAllAsync runs stored procedures too; the get procedure yields the single row for that
        // id.
        Assert.Single(await db.GetAllAsync<Item>($"{t}_get", Parms(new { p_id = id })));

        // TRUNCATE removes every row, so the listing after it is empty.
        await db.ExecuteAsync($"TRUNCATE TABLE {t}", CommandType.Text);
        Assert.Empty(await db.GetAllAsync<Item>($"SELECT * FROM {t}", CommandType.Text));
    }

    [Fact]
    public async Task Transaction_CommitKeepsAndCloseWithoutCommitDrops()
    {
        using var db = NewService();
        var t = NewTable(db);

        var tran = await db.CreateTransactionAsync();
        var id = await db.InsertAsync<long>($"{t}_add", Parms(new { p_name = "kept" }), tran: tran);
        Assert.Equal("kept", (await db.GetAsync<Item>($"{t}_get", Parms(new { p_id = id }), tran: tran)).Name);
        // The commit makes the row lasting; the transaction must still be closed and disposed
        // afterwards.
        await db.CommitTransactionAsync(tran);
        db.CloseAndDisposeTransaction(tran);

        tran = await db.CreateTransactionAsync();
        // The sync Update and Execute accept the transaction opened by the async call; the rename
        // of "kept" exists only inside it.
        db.Update<int>($"UPDATE {t} SET Name = 'dropped'; SELECT 0", null, CommandType.Text, tran);
        db.Execute($"{t}_add", Parms(new { p_name = "dropped" }), tran: tran);
        // Inside the transaction both the renamed row and the new row are visible, two in all.
        Assert.Equal(2, (await db.GetAllAsync<Item>($"SELECT * FROM {t}", CommandType.Text, tran)).Count);
        // Closing without a commit undoes both changes, so only the committed "kept" row remains.
        db.CloseAndDisposeTransaction(tran);

        Assert.Equal("kept", db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text).Single().Name);
    }

    [Fact]
    public async Task GetAndGetAll_JoinTheTransaction_AndAConnectionNameAppliesToOneCall()
    {
        using var db = NewService();
        var t = NewTable(db);
        // Committed outside any transaction, so this row survives the rollback below.
        db.Insert<long>($"{t}_add", Parms(new { p_name = "committed" }));

        var tran = await db.CreateTransactionAsync();
        var id = db.Insert<long>($"{t}_add", Parms(new { p_name = "uncommitted" }), tran: tran);
        Assert.Equal("uncommitted", db.Get<Item>($"{t}_get", Parms(new { p_id = id }), tran: tran).Name);
        // The transaction sees the committed row and its own uncommitted one, two in all.
        Assert.Equal(2, db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text, tran).Count);
        Assert.Single(db.GetAll<Item>($"SELECT * FROM {t} WHERE Id = @id", Parms(new { id }), CommandType.Text, tran));
        db.CloseAndDisposeTransaction(tran);
        // Once the uncommitted insert is dropped, the get procedure finds nothing for its id.
        Assert.Null(db.Get<Item>($"{t}_get", Parms(new { p_id = id })));

        // The named connection applies to this one call; the next call is back on the default
        // database and still sees the table.
        Assert.Equal("information_schema", db.GetAll<string>("SELECT DATABASE()", "Schema", null, CommandType.Text).Single());
        Assert.Equal("committed", db.GetAll<Item>($"SELECT * FROM {t}", CommandType.Text).Single().Name);
    }
}
