/*
 * Exports a website auditor module migration built on the table-creation base for ExcludedUrl,
 * whose empty PreUp and PostUp hooks add nothing.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.ExcludedUrls;

namespace Dalrotix.Core.WebsiteAuditor.Migrations;

[MigrationExport(ModuleName = ModuleName.WebsiteAuditor)]
public class Migration201707132241238190 : CreateTableMigrationsBase<ExcludedUrl>
{
    internal override void PreUp(IDatabase db)
    {
    }

    internal override void PostUp(IDatabase db)
    {
    }
}
