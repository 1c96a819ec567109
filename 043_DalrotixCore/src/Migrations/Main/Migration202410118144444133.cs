/*
 * A Main-module migration that adds a composite index on WebsiteAuditCrawl (Status, ArchiveState).
 * IF NOT EXISTS lets it run again without error.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration202410118144444133 : CreateIndexMigrationsBase
{
    internal override void PreUp(IDatabase db)
    {
    }

    internal override void PostUp(IDatabase db)
    {
        db.Execute("CREATE INDEX IF NOT EXISTS index_WebsiteAuditCrawl_Status_ArchiveState on WebsiteAuditCrawl (Status, ArchiveState)");
    }
}
