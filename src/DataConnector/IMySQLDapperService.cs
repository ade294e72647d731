/*
 * Declares a MySQL data access contract with the same members as IDapperService, but as a separate
 * interface that does not inherit from it, so the two can be registered and injected
 * independently. Query methods take command text, optional DynamicParameters, a CommandType
 * defaulting to StoredProcedure and an optional transaction, each in synchronous and
 * Task-returning form; the interface extends IDisposable.
 */
using Dapper;
using System.Data;
using System.Data.Common;

namespace EvreTix.Core.Common.DataConnector
{
    public interface IMySQLDapperService : IDisposable
    {
        DbConnection GetDbconnection();
        /// <summary>
        /// The IDbTransaction returned here is what callers pass to CommitTransactionAsync,
        /// CloseAndDisposeTransaction and the optional tran arguments below.
        /// </summary>
        Task<IDbTransaction> CreateTransactionAsync();
        Task CommitTransactionAsync(IDbTransaction tran);
        void CloseAndDisposeTransaction(IDbTransaction tran);
        /// <summary>
        /// With the default CommandType.StoredProcedure, sp is a procedure name; CommandType.Text
        /// makes it a SQL statement.
        /// </summary>
        T Get<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        /// <summary>
        /// This overload omits DynamicParameters, for commands that need no inputs.
        /// </summary>
        List<T> GetAll<T>(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        List<T> GetAll<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        T Insert<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        T Update<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        void Execute(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        void Execute(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);

        Task<T> GetAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        Task<List<T>> GetAllAsync<T>(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        Task<List<T>> GetAllAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        Task<T> InsertAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        Task<T> UpdateAsync<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        Task ExecuteAsync(string sp, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        Task ExecuteAsync(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
    }
}
