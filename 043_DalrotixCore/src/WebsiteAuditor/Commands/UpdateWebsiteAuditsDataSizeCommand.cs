/*
 * Backfills DataSize for WebsiteAudit and WebsiteAuditCrawl rows returned with a null or zero
 * size, by measuring each row's data directory on disk and writing the sizes back within the
 * caller's transaction. Each table is handled in its own try block, so a failure on audits does
 * not prevent the crawl pass, and all errors are swallowed.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class UpdateWebsiteAuditsDataSizeCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        try
        {
            // Id and DataDirectoryPath are selected so the rows can be measured and later bound to
            // @Id in the update.
            var websiteAudits = connection.Query<WebsiteAudit>("SELECT DataSize, Id, DataDirectoryPath FROM WebsiteAudit WHERE DataSize IS NULL OR DataSize = 0 AND DataDirectoryPath IS NOT NULL", transaction: transaction);
            var updates = new List<WebsiteAudit>();
            foreach (var audit in websiteAudits)
            {
                try
                {
                    // Rows with an empty path, or whose measurement throws, are left out of the
                    // update and keep their old DataSize.
                    if (audit.DataDirectoryPath.IsNotNullOrEmpty())
                    {
                        audit.DataSize = ProjectArchive.DirectorySize(audit.DataDirectoryPath);
                        updates.Add(audit);
                    }
                }
                catch
                {
                    // Ignore
                }
            }
            
            if (updates.Count > 0)
            {
                var sql = "UPDATE WebsiteAudit SET DataSize = @DataSize WHERE Id = @Id";
                // Dapper runs the update once per list item, binding @DataSize and @Id from each
                // object.
                connection.Execute(sql, updates, transaction);
            }
        }
        catch (Exception)
        {
            // ignored
        }

        try
        {
            var websiteAuditCrawls = connection.Query<WebsiteAuditCrawl>("SELECT DataSize, Id, DataDirectoryPath FROM WebsiteAuditCrawl WHERE DataSize IS NULL OR DataSize = 0 AND DataDirectoryPath IS NOT NULL", transaction: transaction);
            var updates = new List<WebsiteAuditCrawl>();
            foreach (var crawl in websiteAuditCrawls)
            {
                // "is not > 0" matches null, zero and negative sizes.
                if (crawl.DataSize is not > 0)
                {
                    try
                    {
                        crawl.DataSize = ProjectArchive.DirectorySize(crawl.DataDirectoryPath);
                        updates.Add(crawl);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            
            if (updates.Count > 0)
            {
                var sql = "UPDATE WebsiteAuditCrawl SET DataSize = @DataSize WHERE Id = @Id";
                // Executed only when at least one crawl was measured; like the audit update, it
                // runs once per item in the list.
                connection.Execute(sql, updates, transaction);
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }
}
