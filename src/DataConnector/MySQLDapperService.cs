/*
 * Provides the same Dapper data methods as the SQL Server service, but over MySqlConnection.
 * Connection strings are resolved from configuration by name, DefaultConnection unless a GetAll
 * overload is given another name. The transaction flow is the same: CreateTransactionAsync opens a
 * connection and begins a transaction, the data methods run on tran.Connection when given it,
 * CommitTransactionAsync commits, and CloseAndDisposeTransaction closes the connection. Get and
 * the default-name GetAll overloads use using declarations and a shared factory, while the other
 * methods own their connection through try/finally. Get alone writes the procedure name and its
 * parameters to the log.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Data;
using System.Data.Common;

namespace EvreTix.Core.Common.DataConnector
{
    public class MySQLDapperService : IMySQLDapperService
    {
        private readonly IConfiguration _config;
        /// <summary>
        /// Used only by Get.
        /// </summary>
        private readonly ILogger<MySQLDapperService> _logger;

        #region Connectionstring
        /// <summary>
        /// Name of the connection string every call looks up; the GetAll overload that takes a
        /// name uses that name for its own call only.
        /// </summary>
        private string Connectionstring = "DefaultConnection";
        private bool IsMSSQL = true;
        #endregion


        public MySQLDapperService(IConfiguration config, ILogger<MySQLDapperService> logger)
        {
            _config = config;
            _logger = logger;
        }

        /// <summary>
        /// Holds no connection between calls, so nothing is released.
        /// </summary>
        public void Dispose()
        {
        }

        public async Task<IDbTransaction> CreateTransactionAsync()
        {
            // The constructor runs on the thread pool; Open and BeginTransaction then run
            // synchronously on the caller's thread.
            var conn = await Task.Run(() => new MySqlConnection(_config.GetConnectionString(Connectionstring)));
            conn.Open();
            return conn.BeginTransaction();
        }

        public async Task CommitTransactionAsync(IDbTransaction tran)
        {
            // Commit does not close the connection, so CloseAndDisposeTransaction must still be
            // called.
            await Task.Run(() => tran.Commit());
        }

        /// <summary>
        /// A null transaction is accepted and ignored. Only Close is called on the connection, not
        /// Dispose, before the transaction itself is disposed.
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
            // The parameters are serialized to JSON for the log entry on every call, before the
            // query runs.
            _logger.LogInformation("{EventName} > {StoredProcedure} > {Param}", "DapperService", sp, JsonConvert.SerializeObject(parms));
            // With a transaction the call runs on its connection and leaves it open; without one
            // the using declaration disposes its own connection when the method returns.
            using IDbConnection db = tran == null ? GetConnection() : null;
            // Query is buffered, so all rows are read before FirstOrDefault returns the first, or
            // default(T) when there are none.
            return (db ?? tran.Connection).Query<T>(sp, parms, tran, commandType: commandType).FirstOrDefault();
        }

        public List<T> GetAll<T>(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            // Null parameters, for procedures that take none.
            return GetAll<T>(sp, null, commandType, tran);
        }

        public List<T> GetAll<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            using IDbConnection db = tran == null ? GetConnection() : null;
            // ToList completes before the using declaration disposes the connection at method
            // exit.
            return (db ?? tran.Connection).Query<T>(sp, parms, tran, commandType: commandType).ToList();
        }

        public List<T> GetAll<T>(string sp, string connectionstring, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            using IDbConnection db = new MySqlConnection(_config.GetConnectionString(connectionstring));
            // Passes no transaction, buffered set to true and no command timeout. The connection
            // comes from the named string, so a name other than DefaultConnection reads that entry
            // instead.
            return db.Query<T>(sp, parms, null, true, null, commandType: commandType).ToList();
        }

        public DbConnection GetDbconnection()
        {
            // The connection is returned unopened; the caller must open and dispose it.
            return new MySqlConnection(_config.GetConnectionString(Connectionstring));
        }

        /// <summary>
        /// Private factory used only by Get and the GetAll overloads without a connection string name;
        /// the other methods build their connection inline.
        /// </summary>
        private IDbConnection GetConnection()
        {
            return new MySqlConnection(_config.GetConnectionString(Connectionstring));
        }

        public T Insert<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            // A transaction's connection is reused and left open. Otherwise Dapper opens a new
            // connection for the query, and finally disposes it.
            IDbConnection db = tran != null ? tran.Connection : new MySqlConnection(_config.GetConnectionString(Connectionstring));
            try
            {
                // The procedure's first result row, such as a selected new key, is mapped to T; no
                // row gives default(T).
                return db.Query<T>(sp, parms, tran, commandType: commandType).FirstOrDefault();
            }
            catch (Exception)
            {
                // The rethrow keeps the original stack trace, and finally still runs.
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

        public T Update<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            IDbConnection db = tran != null ? tran.Connection : new MySqlConnection(_config.GetConnectionString(Connectionstring));
            try
            {
                // Identical to Insert apart from the name: the result is the first row or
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

        /// <summary>
        /// With no transaction, the new connection is closed and disposed in finally even when the
        /// procedure throws; the catch only rethrows.
        /// </summary>
        public void Execute(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            IDbConnection db = tran == null ? new MySqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
            try
            {
                // Dapper's affected-row count is discarded.
                db.Execute(sp, parms, tran, commandType: commandType);
                return;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Skipped with a transaction, so later calls in it can keep using the open
                // connection.
                if (tran == null)
                {
                    db.Close();
                    db.Dispose();
                }
            }
        }

        #region ASYNCH
        /// <summary>
        /// Unlike the synchronous Get, this method writes no log entry.
        /// </summary>
        public async Task<T> GetAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            IDbConnection db = tran == null ? new MySqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
            try
            {
                // Reads only the first row, and the await completes before finally closes an owned
                // connection.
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
            // Null parameters, for procedures that take none.
            return await GetAllAsync<T>(sp, null, commandType, tran);
        }

        public async Task<List<T>> GetAllAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            IDbConnection db = tran == null ? new MySqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
            try
            {
                // The rows are awaited and listed inside the try, so all of them are read before
                // the owned connection is disposed.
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
            IDbConnection db = tran == null ? new MySqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
            try
            {
                // Same first-row mapping as Insert, without blocking the calling thread during the
                // query.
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
            IDbConnection db = tran == null ? new MySqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
            try
            {
                // Same first-row mapping as Update, or default(T) when the procedure returns no
                // row.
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
            // Null parameters, for procedures that take none.
            await ExecuteAsync(sp, null, commandType, tran);
        }

        public async Task ExecuteAsync(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null)
        {
            IDbConnection db = tran == null ? new MySqlConnection(_config.GetConnectionString(Connectionstring)) : tran.Connection;
            try
            {
                // The affected-row count is not returned.
                await db.ExecuteAsync(sp, parms, tran, commandType: commandType);
                return;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // A transaction's connection stays open for the calls that follow it.
                if (tran == null)
                {
                    db.Close(); db.Dispose();
                }
            }
        }
        #endregion
    }
}
