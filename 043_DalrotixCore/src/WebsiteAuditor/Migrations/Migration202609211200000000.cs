/*
 * A WebsiteAuditor migration built on CreateTableMigrationsBase with RateLimitRetry; its PostUp
 * adds a second table and the journal indexes.
 */
using Dalrotix.Common.Data;
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.WebsiteAuditor.RateLimiting;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Migration202609211200000000 : CreateTableMigrationsBase<RateLimitRetry>
    {
        internal override void PreUp(IDatabase db)
        {
        }

        internal override void PostUp(IDatabase db)
        {
            // Creates the RateLimitRecoveryCheckpoint table from the statement SqliteSqlBuilder
            // generates, then runs each entry of IndexStatements in order, one Execute call
            // apiece.
            db.Execute(SqliteSqlBuilder.CreateTable<RateLimitRecoveryCheckpoint>());

            foreach (var stmt in RateLimitRetryJournalSchema.IndexStatements)
                db.Execute(stmt);
        }
    }
}
