/*
 * Adds a TEXT column named Value to the existing JavaScriptSnippetResult table with a single ALTER
 * statement.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
    [MigrationExport(ModuleName = "WebsiteAuditor")]
    public class Migration202609021200000000 : IMigration
    {
        public void Up(IDatabase db)
        {
            db.Execute("ALTER TABLE JavaScriptSnippetResult ADD COLUMN 'Value' TEXT");
        }
    }
}
