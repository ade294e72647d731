/*
 * Wraps Dapper calls against SQL Server, running a named stored procedure, or SQL text when
 * commandType says so, on a connection built from the DefaultConnection connection string. Every
 * query and execute method takes an optional transaction. With one, it runs on tran.Connection and
 * leaves that connection open; without one, it creates its own connection and closes and disposes
 * it in finally. A transaction is used by calling CreateTransactionAsync, passing its result to
 * the data methods, then calling CommitTransactionAsync, and finally CloseAndDisposeTransaction.
 * Get, Insert and Update return the first row mapped to T or default(T), and GetAll returns every
 * row.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;


namespace EvreTix.Core.Common.DataConnector;

public class DapperService : IDapperService
{
    private readonly IConfiguration _config;
    private readonly ILogger<DapperService> _logger;

    #region Connectionstring
    /// <summary>
    /// The key is looked up under the ConnectionStrings configuration section each time a
    /// connection is built, not cached.
    /// </summary>
    private string Connectionstring = "DefaultConnection";
    #endregion
    public DapperService(IConfiguration config, ILogger<DapperService> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// There is nothing to release because the service keeps no connection between calls.
    /// </summary>
    public void Dispose()
    {
    }

    public async Task<IDbTransaction> CreateTransactionAsync()
    {
        // Only the constructor runs on the thread pool; Open and BeginTransaction run
        // synchronously afterwards. The connection belongs to the returned transaction and is
        // closed by CloseAndDisposeTransaction.
        var conn = await Task.Run(() => new SqlConnection(_config.GetConnectionString(Connectionstring)));
        conn.Open();
        return conn.BeginTransaction();
    }

    public async Task CommitTransactionAsync(IDbTransaction tran)
    {
        // Commit leaves the connection open, so CloseAndDisposeTransaction must still follow.
        await Task.Run(() => tran.Commit());
    }

    /// <summary>
    /// A null transaction is ignored. The connection is closed but not disposed. If
    /// CommitTransactionAsync was never called, the provider rolls the work back when the
    /// connection closes and the transaction is disposed.
    /// </summary>
    public void CloseAndDisposeTransaction(IDbTransaction tran)
    {
        if (tran != null)
        {
            if (tran.Connection != null && tran.Connection.State == ConnectionState.Open)
            {
                tran.Connection.Close();
            }
            tran.Dispose();
        }
    }

    public T Get<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        // The new connection is not opened here; Dapper opens a closed connection for the query
        // and closes it afterwards.
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            // Query buffers every row before FirstOrDefault takes the first. No rows gives
            // default(T), for example null for a class or 0 for int.
            return db.Query<T>(sp, parms, tran, commandType: commandType).FirstOrDefault();
        }
        catch (Exception)
        {
            // The rethrow keeps the original stack trace, and the finally block still disposes an
            // owned connection.
            throw;
        }
        finally
        {
            // A borrowed transaction connection must stay open for later calls in the same
            // transaction.
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public List<T> GetAll<T>(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        // Passes null parameters, for procedures that take none.
        return this.GetAll<T>(sp, null, commandType, tran);
    }

    public List<T> GetAll<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            // ToList materializes the rows before the finally block disposes the connection.
            return db.Query<T>(sp, parms, tran, commandType: commandType).ToList();
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public DbConnection GetDbconnection()
    {
        // The connection is returned unopened; the caller owns opening and disposing it.
        return new SqlConnection(_config.GetConnectionString(Connectionstring));
    }

    public T Insert<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran != null ? tran.Connection : new SqlConnection(_config.GetConnectionString(Connectionstring));
        try
        {
            // As in Get, the first row the procedure returns, such as a selected new key, is
            // mapped to T.
            return db.Query<T>(sp, parms, tran, commandType: commandType).FirstOrDefault();
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public T Update<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran != null ? tran.Connection : new SqlConnection(_config.GetConnectionString(Connectionstring));
        try
        {
            // Update differs from Insert only in name; the result is again the first row or
            // default(T).
            return db.Query<T>(sp, parms, tran, commandType: commandType).FirstOrDefault();
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public void Execute(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        Execute(sp, null, commandType, tran);
    }

    public void Execute(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            // The affected-row count from Dapper's Execute is discarded.
            db.Execute(sp, parms, tran, commandType: commandType);
            return;
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close();
                db.Dispose();
            }
        }
    }

    #region ASYNCH
    public async Task<T> GetAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            // Reads only the first row, unlike the buffered Query in Get. The await keeps the
            // connection in use until the query completes, before finally runs.
            return await db.QueryFirstOrDefaultAsync<T>(sp, parms, tran, commandType: commandType);
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public async Task<List<T>> GetAllAsync<T>(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        return await this.GetAllAsync<T>(sp, null, commandType, tran);
    }

    public async Task<List<T>> GetAllAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            // Awaiting before ToList finishes reading inside the try, so the owned connection is
            // disposed only after all rows are loaded.
            return (await db.QueryAsync<T>(sp, parms, tran, commandType: commandType)).ToList();
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public async Task<T> InsertAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            return await db.QueryFirstOrDefaultAsync<T>(sp, parms, tran, commandType: commandType);
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public async Task<T> UpdateAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            return await db.QueryFirstOrDefaultAsync<T>(sp, parms, tran, commandType: commandType);
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }

    public async Task ExecuteAsync(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        await ExecuteAsync(sp, null, commandType, tran);
    }

    public async Task ExecuteAsync(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
    {
        IDbConnection db = tran == null ? new SqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
        try
        {
            // As in Execute, the affected-row count is dropped.
            await db.ExecuteAsync(sp, parms, tran, commandType: commandType);
            return;
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            if (tran == null)
            {
                db.Close(); db.Dispose();
            }
        }
    }
    #endregion
}
