/*
 * Database command that inserts a ScheduledAudit. The SQL comes from SqlBuilder for that type, and
 * Dapper binds the object's properties as parameters. The caller's transaction is passed through,
 * and a null transaction runs the insert without one.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.Core.Data;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Scheduling.Commands
{
    internal class CreateScheduledAuditCommand : IDatabaseCommand
    {
        private readonly ScheduledAudit _scheduledAudit;

        public bool HasErrors { get; }
        public List<string> Errors { get; }

        public CreateScheduledAuditCommand(ScheduledAudit scheduledAudit)
        {
            _scheduledAudit = scheduledAudit;
        }

        public void Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            var sql = SqlBuilder.Insert<ScheduledAudit>();
            // Dapper fills each parameter in the generated SQL from the same-named property of
            // _scheduledAudit.
            connection.Execute(sql, _scheduledAudit, transaction);
        }

        public void Validate()
        {
        }
    }
}
