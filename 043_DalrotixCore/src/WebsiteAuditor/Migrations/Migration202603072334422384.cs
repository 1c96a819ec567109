/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with
 * JavaScriptSnippetResult; PostUp adds three indexes on its hash columns.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.JavaScriptSnippets;
using Dalrotix.Core.Migrations;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202603072334422384 : CreateTableMigrationsBase<JavaScriptSnippetResult> // 202603072334422384 = 2026-03-07 23:34:42
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
			// IF NOT EXISTS makes each statement skip an index that is already present, so a rerun
			// does not fail.
			db.Execute("CREATE INDEX IF NOT EXISTS index_JavaScriptSnippetResult_UrlHash on JavaScriptSnippetResult (UrlHash)");
			db.Execute("CREATE INDEX IF NOT EXISTS index_JavaScriptSnippetResult_KeyHash on JavaScriptSnippetResult (KeyHash)");
			// This composite index serves filters on both hashes, and also on UrlHash alone
			// because it is the leading column.
			db.Execute("CREATE INDEX IF NOT EXISTS index_JavaScriptSnippetResult_UrlHash_KeyHash on JavaScriptSnippetResult (UrlHash, KeyHash)");
		}
	}
}
