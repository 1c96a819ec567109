/*
 * Base for asynchronous queries: subclasses implement ExecuteAsync, and FetchAsync runs SQL with
 * an optional parameter object through Dapper's QueryAsync, mapping each row to T.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;

namespace Dalrotix.Core.Data
{
    public abstract class DatabaseQueryAsyncBase
    {
        public abstract Task<IEnumerable<T>> ExecuteAsync<T>(IDbConnection connection);

        protected Task<IEnumerable<T>> FetchAsync<T>(IDbConnection connection, string sql, object @object = null)
        {
            return connection.QueryAsync<T>(sql, @object);
        }
    }
}
