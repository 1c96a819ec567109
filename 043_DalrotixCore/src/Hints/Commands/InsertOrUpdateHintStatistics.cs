/*
 * Stores one crawl's serialized hint statistics. It builds a HintStatisticsData record and runs an
 * UPDATE statement, generated by SqliteSqlBuilder, through the given database session. Progress is
 * reported as step 0 of 1 before the write and 1 of 1 after it. Any failure is logged with the
 * audit and crawl ids instead of being rethrown.
 */
using System;
using System.Threading;
using Dapper;
using Serilog;
using Dalrotix.Common.Data;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using ILogger = Serilog.ILogger;

namespace Dalrotix.Core.Hints.Commands
{
    /// <inheritdoc />
    public sealed class InsertOrUpdateHintStatistics : ProcessDatabaseCommand
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        private readonly string _serializedHintStatistics;
        private readonly ILogger _logger;

        /// <inheritdoc />
        public InsertOrUpdateHintStatistics(WebsiteAuditCrawl websiteAuditCrawl, string serializedHintStatistics, Action<string, int, int, int> message, CancellationToken cancellationToken) 
            : base(message, cancellationToken)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _serializedHintStatistics = serializedHintStatistics;
            _logger = Logger.ForContext(GetType());
        }

        /// <inheritdoc />
        public override void Execute(IDatabaseSession databaseSession)
        {
            try
            {
                // Id is always 1, whatever the audit or crawl, so every call binds the same record
                // key; the audit and crawl ids travel as ordinary values.
                var data = new HintStatisticsData
                {
                    Id = 1,
                    CreatedDate = DateTime.Now,
                    WebsiteAuditId = _websiteAuditCrawl.WebsiteAuditId,
                    WebsiteAuditCrawlId = _websiteAuditCrawl.Id,
                    SerializedHintStatistics = _serializedHintStatistics
                };
                // UnixDate is derived from CreatedDate, so both hold the same local-time moment
                // taken from DateTime.Now.
                data.UnixDate = data.CreatedDate.ToEpochTime();

                SendMessage("Updating Hint Statistics", 0, 1);
                var updateScript = SqliteSqlBuilder.Update<HintStatisticsData>();

                databaseSession.Execute((connection, transaction) =>
                {
                    connection.Execute(updateScript, data, transaction);
                });

                // Reached only when the update did not throw, so a failure leaves the reported
                // progress at 0 of 1.
                SendMessage("Updated Hint Statistics", 1, 1);
            }
            catch (Exception e)
            {
                _logger.Error(e, "An error occurred whilst inserting HintStatistics for {WebsiteAuditId} {WebsiteAuditCrawlId}",
                    _websiteAuditCrawl.WebsiteAuditId, _websiteAuditCrawl.Id);
            }
        }
    }
}
