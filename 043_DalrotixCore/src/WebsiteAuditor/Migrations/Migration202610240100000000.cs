/*
 * A WebsiteAuditor migration over CodeCoverageMember that adds one composite index in PostUp.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Frontend;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Migration202610240100000000 : CreateTableMigrationsBase<CodeCoverageMember>
    {
        internal override void PreUp(IDatabase db)
        {
        }

        internal override void PostUp(IDatabase db)
        {
            // The index covers Kind, then EntityUrlHash, so it serves filters on Kind alone or on
            // both; IF NOT EXISTS makes a repeat run a no-op.
            db.Execute("CREATE INDEX IF NOT EXISTS index_CodeCoverageMember_Kind_EntityUrlHash ON CodeCoverageMember (Kind, EntityUrlHash)");
        }
    }
}
