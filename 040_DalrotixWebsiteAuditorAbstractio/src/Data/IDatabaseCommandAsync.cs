/*
 * Asynchronous command contract that works on a connection and transaction passed in, with an
 * optional cancellation token.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;
public interface IDatabaseCommandAsync
{
    Task ExecuteAsync(IDbConnection connection, IDbTransaction transaction, CancellationToken token = default);
}
