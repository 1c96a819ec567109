/*
 * Registers a Main-module migration built on CreateTableMigrationsBase for ProjectTags, whose
 * PreUp and PostUp hooks do nothing.
 */
using Dalrotix.Core.Data.Migsharp;
using Dalrotix.Core.WebsiteAuditor.Projects;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = nameof(Main))]
public class Mirgation635870011120701466 : CreateTableMigrationsBase<ProjectTags>
{
    internal override void PreUp(IDatabase db)
    {
    }

    internal override void PostUp(IDatabase db)
    {
    }
}
