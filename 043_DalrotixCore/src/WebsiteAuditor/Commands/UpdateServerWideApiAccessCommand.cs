using Dapper;
using Dalrotix.Core.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    /// Server-wide API access switched on: every audit gets API access.
    /// </summary>
    public sealed class UpdateServerWideApiAccessCommand : DatabaseCommandBase
    {
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            connection.Execute("UPDATE WebsiteAudit SET ApiAccess = 1", null, transaction);
        }
    }
}
