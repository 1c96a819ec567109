/*
 * Command contract that works on a connection and transaction passed in.
 */
using System.Data;

namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseCommand
{
    void Execute(IDbConnection connection, IDbTransaction transaction);
}
