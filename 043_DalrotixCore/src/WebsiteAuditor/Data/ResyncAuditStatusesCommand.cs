/*
 * Moves website audit crawls out of transitional statuses into settled ones, in one transaction
 * held under Locker. Crawls in pause, stop and cancel request states are moved to Paused, Stopped
 * and DeleteRequested. Each of these moves also rewrites JobStatus inside the crawl's job
 * statistics. The newest non-imported crawl, if its raw status is 15 or 20, is set to
 * ResumeRequested. Finally every crawl in a resume-type status becomes Queued when autoStart is
 * true and Interrupted otherwise. Any exception is caught without being rethrown, and the
 * transaction is then disposed without a commit.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Data
{
    internal class ResyncAuditStatusesCommand : DatabaseCommandBase
    {
        private readonly bool _autoStart;

        public ResyncAuditStatusesCommand(bool autoStart)
        {
            _autoStart = autoStart;
        }

        public override void Execute(IDbConnection connection)
        {
            // Statuses the final bulk update moves to Queued or Interrupted. ResumeRequested is
            // among them, which is why UpdateRecentAudit runs before that update.
            var resumeStatuses = new List<WebsiteAuditorStatus>
            {
                WebsiteAuditorStatus.ResumeRequested,
                WebsiteAuditorStatus.Resuming,
                WebsiteAuditorStatus.Running,
                WebsiteAuditorStatus.Initializing,
                WebsiteAuditorStatus.Starting
            };

            lock (Locker)
            {
                // Every step below joins this one transaction, so either all status changes commit
                // or none do.
                var trans = connection.BeginTransaction();

                try
                {
                    // Each call selects crawls by the old status and writes the new one. Cancel
                    // requests become DeleteRequested rather than a stopped state.
                    UpdateStatus(connection, trans, WebsiteAuditorStatus.PauseRequested, WebsiteAuditorStatus.Paused);
                    UpdateStatus(connection, trans, WebsiteAuditorStatus.StopRequested, WebsiteAuditorStatus.Stopped);
                    UpdateStatus(connection, trans, WebsiteAuditorStatus.CancelRequested, WebsiteAuditorStatus.DeleteRequested);
                    // Must run after the three moves and before the bulk update, so the crawl it
                    // marks ResumeRequested is then swept into Queued or Interrupted along with
                    // the rest.
                    UpdateRecentAudit(connection, trans, WebsiteAuditorStatus.ResumeRequested);
                    
                    if (_autoStart)
                    {
                        // set all jobs to be queued to start straight off
                        connection.Execute("UPDATE WebsiteAuditCrawl SET Status = @Queued WHERE Status IN @Resume", new { Queued = WebsiteAuditorStatus.Queued, Resume = resumeStatuses }, trans);
                    }
                    else
                    {
                        // set all jobs to be interrupted, so they can be confirmed as resumed, or paused/deleted
                        connection.Execute("UPDATE WebsiteAuditCrawl SET Status = @Interrupted WHERE Status IN @Resume", new { Interrupted = WebsiteAuditorStatus.Interrupted, Resume = resumeStatuses }, trans);
                    }

                    // Reached only if every statement succeeded; an exception skips the commit and
                    // is swallowed by the empty catch.
                    trans.Commit();
                }
                catch
                {
                }
                finally
                {
                    // Disposing a transaction that was never committed discards its changes.
                    trans.Dispose();
                }
            }
        }

        /// <summary>
        /// Loads every crawl with status from, then updates them one by one so each row's job
        /// statistics JSON can carry the new status name as well.
        /// </summary>
        private static void UpdateStatus(IDbConnection connection, IDbTransaction trans, WebsiteAuditorStatus from, WebsiteAuditorStatus to)
        {
            var audits = connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE Status = @AuditStatus", new { AuditStatus = from }, trans);
            
            foreach (var websiteAuditCrawl in audits)
            {
                // Stays empty when the crawl has no statistics, so the column is written as an
                // empty string, not null.
                var json = string.Empty;

                // fix last JobProcessStatistics, if exists
                if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
                {
                    var stats = JsonConvert.DeserializeObject<WebsiteAuditorProcessStatistics>(websiteAuditCrawl.SerializedJobProcessStatistics);
                    // The status is stored by its enum name, not its number.
                    stats.JobStatus = to.ToString();
                    json = JsonConvert.SerializeObject(stats);
                }

                connection.Execute("UPDATE WebsiteAuditCrawl SET Status = @Status, SerializedJobProcessStatistics = @SerializedJobProcessStatistics WHERE Id = @Id", new
                {
                    Status = to,
                    Id = websiteAuditCrawl.Id,
                    SerializedJobProcessStatistics = json
                }, trans);
            }
        }

        private static bool UpdateRecentAudit(IDbConnection connection, IDbTransaction trans, WebsiteAuditorStatus to)
        {
            // Takes the highest id among non-imported crawls; the code treats 0 as no such crawl.
            var recentId = connection.ExecuteScalar<long>("SELECT MAX(id) FROM WebsiteAuditCrawl WHERE Imported = 0", null, trans);

            if (recentId == 0) return false;

            // The newest crawl is changed only when its raw Status value is 15 or 20; otherwise
            // nothing is updated and false is returned.
            var audit = connection.Query<WebsiteAuditCrawl>("SELECT * FROM WebsiteAuditCrawl WHERE Id = @Id AND Status IN (15, 20)", new { Id = recentId }, trans).FirstOrDefault();

            if (audit == null) return false;

            var json = string.Empty;
            if (audit.SerializedJobProcessStatistics.IsNotNullOrEmpty())
            {
                var stats = JsonConvert.DeserializeObject<WebsiteAuditorProcessStatistics>(audit.SerializedJobProcessStatistics);
                stats.JobStatus = to.ToString();
                json = JsonConvert.SerializeObject(stats);
            }

            connection.Execute("UPDATE WebsiteAuditCrawl SET Status = @Status, SerializedJobProcessStatistics = @SerializedJobProcessStatistics WHERE Id = @Id", new
            {
                Status = to,
                Id = audit.Id,
                SerializedJobProcessStatistics = json
            }, trans);


            // job has been updated, we are good to go
            return true;
        }

        public override void Validate()
        {
            
        }

        private class JobProcessStatisticsUpdate
        {
            public string SerializedJobProcessStatistics { get; set; }

            public int ProcessCompletion { get; set; }

            public WebsiteAuditorStatus Status { get; set; }
        }
    }
}
