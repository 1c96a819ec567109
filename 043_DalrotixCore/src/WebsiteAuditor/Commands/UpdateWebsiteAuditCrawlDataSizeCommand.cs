/*
 * Recomputes on-disk data sizes for an audit and one of its crawls, then writes them back using
 * the caller's connection and transaction. The audit row is read, measured and updated first, then
 * the crawl held by the command. Every exception is swallowed, so Execute does not throw.
 */
using Dapper;
using Dalrotix.Core.Data;
using System;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Commands
{
    public sealed class UpdateWebsiteAuditCrawlDataSizeCommand : DatabaseCommandBase
    {
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;

        public override void Execute(IDbConnection connection, IDbTransaction transaction)
        {
            try
            {
                // Only these columns are loaded; Id and DataSize later serve as the update's
                // parameters.
                var audit = connection.Query<WebsiteAudit>("SELECT DataSize, Id, DataDirectoryPath FROM WebsiteAudit WHERE Id = @Id",
                    new { Id = _websiteAuditCrawl.WebsiteAuditId }, transaction).FirstOrDefault();

                // A missing audit also skips the crawl update below.
                if (audit == null)
                {
                    return;
                }

                try
                {
                    // On failure DataSize keeps the value just read, so the stored size is
                    // rewritten unchanged.
                    audit.DataSize = ProjectArchive.DirectorySize(audit.DataDirectoryPath);
                }
                catch
                {
                    // Ignore any errors when calculating data size
                }

                var sql = "UPDATE WebsiteAudit SET DataSize = @DataSize WHERE Id = @Id";
                connection.Execute(sql, audit, transaction);
            }
            catch (Exception)
            {
            }

            try
            {
                try
                {
                    // On failure the crawl's existing DataSize is written instead.
                    _websiteAuditCrawl.DataSize = ProjectArchive.DirectorySize(_websiteAuditCrawl.DataDirectoryPath);
                }
                catch
                {
                    // Ignore any errors when calculating data size
                }

                var sql = "UPDATE WebsiteAuditCrawl SET DataSize = @DataSize WHERE Id = @Id";
                connection.Execute(sql, _websiteAuditCrawl, transaction);
            }
            catch (Exception)
            {
            }
        }

        public UpdateWebsiteAuditCrawlDataSizeCommand(WebsiteAuditCrawl websiteAuditCrawl)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
        }
    }
}
