/*
 * Migration for the WebsiteAuditor module built on CreateTableMigrationsBase with SpellingError;
 * both hooks are empty overrides that run nothing.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.Migrations;
using Dalrotix.Core.SpellCheck;

namespace Dalrotix.Core.WebsiteAuditor.Migrations
{
	[MigrationExport(ModuleName = "WebsiteAuditor")]
	public class Migration202111302334422382 : CreateTableMigrationsBase<SpellingError>  // 202111302334422382 = 2021-11-30 23:34:42
	{
		internal override void PreUp(IDatabase db)
		{

		}

		internal override void PostUp(IDatabase db)
		{
		}
	}
}
