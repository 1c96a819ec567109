/*
 * Async counterpart of IDatabaseCommand, with a cancellation token that defaults to none.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseCommandAsync
{
	public Task ExecuteAsync(IDbConnection connection, IDbTransaction? transaction, CancellationToken token = default);
}
