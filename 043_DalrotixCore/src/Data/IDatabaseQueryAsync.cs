/*
 * An asynchronous query that yields a TResult, run on a given connection and transaction.
 */
using System.Data;
using System.Threading.Tasks;

namespace Dalrotix.Core.Data
{
    public interface IDatabaseQueryAsync<TResult>
    {
        Task<TResult> QueryAsync(IDbConnection connection, IDbTransaction transaction);
    }
}
