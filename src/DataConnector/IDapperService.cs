/*
 * Declares a Dapper-based data access contract whose query methods take command text, optional
 * DynamicParameters, a CommandType that defaults to StoredProcedure, and an optional transaction.
 * Each data operation has a synchronous and a Task-returning form. The interface extends
 * IDisposable, so whoever holds an instance is responsible for disposing it.
 */
using Dapper;
using System.Data;
using System.Data.Common;

namespace EvreTix.Core.Common.DataConnector
{
    public interface IDapperService : IDisposable
    {
        DbConnection GetDbconnection();
        /// <summary>
        /// The returned IDbTransaction is the value later handed to CommitTransactionAsync,
        /// CloseAndDisposeTransaction and the tran parameters of the query methods below, which
        /// default to null.
        /// </summary>
        Task<IDbTransaction> CreateTransactionAsync();
        Task CommitTransactionAsync(IDbTransaction tran);
        void CloseAndDisposeTransaction(IDbTransaction tran);
        /// <summary>
        /// sp holds the command text: with the default CommandType.StoredProcedure it names a
        /// stored procedure, and passing CommandType.Text lets it carry a SQL statement instead.
        /// </summary>
        T Get<T>(string sp, DynamicParameters parms, CommandType commandType = CommandType.StoredProcedure, IDbTransaction tran = null);
        /// <summary>
        /// This overload has no DynamicParameters argument, for commands that take no inputs.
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
