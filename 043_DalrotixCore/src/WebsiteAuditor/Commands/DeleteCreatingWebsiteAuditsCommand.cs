using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.WebsiteAuditor.Deletion;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

/// <summary>
/// Removes crawl rows in deletion states. Each non-empty data directory is recorded in
/// WebsiteAuditToDelete so its files can be removed later.
/// </summary>
public sealed class DeleteCreatingWebsiteAuditsCommand : DatabaseCommandBase
{
    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        List<WebsiteAuditorStatus> statuses = [
            WebsiteAuditorStatus.CancelRequested,
            WebsiteAuditorStatus.Cancelled
        ];

        // Queuing the paths and deleting the rows happen in one transaction, so a path is recorded
        // only if its crawl row is also removed.
        var ownsTran = transaction == null;
        var tran = transaction ?? connection.BeginTransaction();
        
        try
        {
            // Get all the crawls requiring deletion.
            var websiteAuditCrawlsRequiringDeletion = connection.Query<WebsiteAuditCrawl>(
                "SELECT Id, DataDirectoryPath FROM WebsiteAuditCrawl WHERE Status IN @Statuses",
                new { Statuses = statuses }, transaction: tran);
            
            // The path is written before the row is deleted, so the directory stays recorded after
            // the row is gone.
            foreach (var websiteAuditCrawl in websiteAuditCrawlsRequiringDeletion)
            {
                // ignore if data dir empty, no need to delete something that might not exist
                if (websiteAuditCrawl.DataDirectoryPath.IsNotNullOrEmpty())
                {
                    // Add to the deletion log
                    connection.Execute("INSERT INTO WebsiteAuditToDelete (Path) VALUES (@Path)", new WebsiteAuditToDelete{ Path = websiteAuditCrawl.DataDirectoryPath }, transaction: tran);
                }

                // Delete the website audit crawl
                connection.Execute("DELETE FROM WebsiteAuditCrawl WHERE Id = @Id", new { websiteAuditCrawl.Id }, transaction: tran);
            }
        
            // commit tran
            if (ownsTran)
            {
                tran.Commit();
            }
        }
        catch (Exception)
        {
            // oh well
            if (!ownsTran)
            {
                throw;
            }
        }
        finally
        {
            // An exception is swallowed when the transaction is our own. Disposing an uncommitted
            // transaction discards all its inserts and deletes.
            if (ownsTran)
            {
                tran.Dispose();
            }
        }
    }
}
