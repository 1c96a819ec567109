/*
 * Exports a website auditor module migration built on the table-creation base for
 * UrlResourceCompareResult, whose PreUp and PostUp hooks are both empty.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.Compare;

namespace Dalrotix.Core.WebsiteAuditor.Migrations;

[MigrationExport(ModuleName = ModuleName.WebsiteAuditor)]
public class Migration202010236442238322 : CreateTableMigrationsBase<UrlResourceCompareResult>
{
    internal override void PreUp(IDatabase db)
    {
    }

    internal override void PostUp(IDatabase db)
    {
    }
}
