/*
 * Copies a job's serialized process statistics and completion value onto a website audit crawl,
 * both in memory and in the WebsiteAuditCrawl table. Execute reads the Job row by the crawl's
 * JobId, stops early if none has statistics, then updates the crawl and its row by Id, all within
 * the supplied transaction.
 */
using Dapper;
using Dalrotix.Core.Data;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class ResyncWebsiteAuditCrawlSerializedJobProcessStatisticsCommand : DatabaseCommandBase
    {
        /// <summary>
        /// Private row shape that Dapper maps the two selected columns onto.
        /// </summary>
        private class JobProcessStatistics
        {
            public string SerializedJobProcessStatistics { get; set; }
            public int ProcessCompletion { get; set; }
        }

        #region Fields

        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        #endregion

        #region Constructors

        public ResyncWebsiteAuditCrawlSerializedJobProcessStatisticsCommand(WebsiteAuditCrawl websiteAuditCrawl)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
        }

        #endregion

        #region Overridden Methods

        /// <inheritdoc />
        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Get the job statistics from the Job table
            var jobStats = connection.Query<JobProcessStatistics>(
                "SELECT SerializedJobProcessStatistics, ProcessCompletion FROM Job WHERE Id = @JobId AND SerializedJobProcessStatistics IS NOT NULL",
                new { JobId = _websiteAuditCrawl.JobId }, transaction).FirstOrDefault();

            // The SQL already filters out null statistics, so this mainly returns, leaving the
            // crawl untouched, when no matching Job row exists.
            if (jobStats?.SerializedJobProcessStatistics == null)
                return;

            // The crawl object is changed before the UPDATE runs, so it keeps the new values even
            // if that statement fails.
            _websiteAuditCrawl.SerializedJobProcessStatistics = jobStats.SerializedJobProcessStatistics;
            _websiteAuditCrawl.ProcessCompletion = jobStats.ProcessCompletion;

            // Update the WebsiteAuditCrawl
            connection.Execute(@"UPDATE WebsiteAuditCrawl
SET
    SerializedJobProcessStatistics = @SerializedJobProcessStatistics,
    ProcessCompletion = @ProcessCompletion
WHERE Id = @Id",
                new
                {
                    Id = _websiteAuditCrawl.Id,
                    SerializedJobProcessStatistics = _websiteAuditCrawl.SerializedJobProcessStatistics,
                    ProcessCompletion = _websiteAuditCrawl.ProcessCompletion
                }, transaction);
        }

        #endregion
    }
}
