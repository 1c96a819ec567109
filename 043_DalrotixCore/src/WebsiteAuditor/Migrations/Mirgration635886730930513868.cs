/*
 * A WebsiteAuditor migration built on CreateTableMigrationsBase with PageToCrawl, which adds one
 * index in PostUp.
 */
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Mirgration635886730930513868 : CreateTableMigrationsBase<PageToCrawl>
    {
        internal override void PreUp(IDatabase db)
        {
            
        }

        internal override void PostUp(IDatabase db)
        {
            // A single-column index on CrawlDepth; IF NOT EXISTS lets the statement run again
            // without error.
            db.Execute("CREATE INDEX IF NOT EXISTS index_PageToCrawl_CrawlDepth on PageToCrawl (CrawlDepth)");
        }
    }
}
