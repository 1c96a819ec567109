/*
 * A Main-module migration that adds an IsDeleted column to RedisDeletion. Through DEFAULT 0,
 * existing rows read 0.
 */
using Dalrotix.Core.Data.Migsharp;

namespace Dalrotix.Core.Migrations.Main;

[MigrationExport(ModuleName = "Main")]
public class Migration202601301447000001 : IMigration
{
    public void Up(IDatabase db)
    {
        db.Execute("ALTER TABLE RedisDeletion ADD COLUMN 'IsDeleted' INTEGER DEFAULT 0");
    }
}
