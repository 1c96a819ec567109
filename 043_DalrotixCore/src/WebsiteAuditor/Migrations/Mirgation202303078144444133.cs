/*
 * A WebsiteAuditor migration built on CreateTableMigrationsBase with UrlGroup; both hooks are
 * empty, so the base class does all the work.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.UrlGroups;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Mirgation202303078144444133 : CreateTableMigrationsBase<UrlGroup>
    {
        internal override void PreUp(IDatabase db)
        {

        }

        internal override void PostUp(IDatabase db)
        {

        }
    }
}
