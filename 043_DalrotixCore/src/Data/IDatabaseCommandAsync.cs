/*
 * The asynchronous counterpart of IDatabaseCommand, returning a Task for work on the given
 * IDbConnection.
 */
using System.Data;
using System.Threading.Tasks;

namespace Dalrotix.Core.Data
{
    public interface IDatabaseCommandAsync
    {
        Task ExecuteAsync(IDbConnection connection);
    }
}
