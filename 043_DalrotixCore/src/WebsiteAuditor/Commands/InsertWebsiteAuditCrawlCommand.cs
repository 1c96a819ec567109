/*
 * Inserts a new WebsiteAuditCrawl row and, in the same transaction, records an accepted-operation
 * telemetry entry for it. The operation context is captured when the command is constructed, not
 * when Execute runs, so the telemetry is tied to the code that created the command. Execute
 * assigns a fresh hyphen-free UUID, runs the generated insert, writes the returned row id onto the
 * entity, then passes that UUID to the captured context.
 */
using System.Data;
using System.Linq;
using Dapper;
using Serilog;
using Dalrotix.Common.Data;
using Dalrotix.Common.Strings;
using Dalrotix.Core.Data;
using Dalrotix.Core.Monitoring;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    /// <summary>
    ///     Creates a new <see cref="WebsiteAuditCrawl" /> record.
    /// </summary>
    public sealed class InsertWebsiteAuditCrawlCommand : DatabaseCommandBase
    {
        #region Fields

        private static readonly string Sql = SqliteSqlBuilder.InsertWithRowId<WebsiteAuditCrawl>();
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly OperationContext _initiator;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="InsertWebsiteAuditCrawlCommand" /> class.
        /// </summary>
        /// <param name="websiteAuditCrawl">The website audit crawl to persist.</param>
        public InsertWebsiteAuditCrawlCommand(WebsiteAuditCrawl websiteAuditCrawl)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _initiator = OperationContext.Capture();
        }

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            _websiteAuditCrawl.Uuid = UuidFactory.NewNoHyphens();
            var newIds = connection.Query<long>(Sql, _websiteAuditCrawl, transaction);
            // If the insert returns no id, FirstOrDefault leaves Id at 0.
            _websiteAuditCrawl.Id = newIds.FirstOrDefault();
            OperationTelemetryContextStore.WriteAccepted(connection, transaction,
                _initiator.Persisted(_websiteAuditCrawl.Uuid), Logger);
        }

        #endregion
    }
}
