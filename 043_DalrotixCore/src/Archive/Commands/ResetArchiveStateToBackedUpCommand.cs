/*
 * Sets the ArchiveState column of the one WebsiteAuditCrawl row picked by the id given at
 * construction to 3, inside the caller's transaction. Failures are logged with the crawl id and
 * rethrown.
 */
using System;
using System.Data;
using Dapper;
using Serilog;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Archive.Commands
{
    public sealed class ResetArchiveStateToBackedUpCommand : DatabaseCommandBase
    {
        private readonly ILogger _logger;
        private readonly long    _websiteAuditCrawlId;

        public ResetArchiveStateToBackedUpCommand(ILogger logger, long websiteAuditCrawlId)
        {
            _logger             = logger.ForContext(GetType());
            _websiteAuditCrawlId = websiteAuditCrawlId;
        }

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            try
            {
                var parameters = new
                {
                    Id = _websiteAuditCrawlId
                };

                const string sql = @"UPDATE WebsiteAuditCrawl
SET ArchiveState = 3 
WHERE Id = @Id";

                // Runs on the caller's connection and transaction, so the update commits or rolls
                // back with the caller's other work. The affected-row count is ignored, so an
                // unknown id changes nothing and raises no error.
                connection.Execute(sql, parameters, transaction);
            }
            catch (Exception ex)
            {
                _logger.ForContext("WebsiteAuditCrawlId", _websiteAuditCrawlId).Error(ex, "Failed to reset archive state to backed up");
                // Rethrowing keeps the original stack trace and lets the caller roll back its
                // transaction.
                throw;
            }
        }
    }
}
