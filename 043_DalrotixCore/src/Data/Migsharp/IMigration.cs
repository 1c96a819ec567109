/*
 * A forward migration that applies its changes to the given database.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IMigration
{
	void Up(IDatabase db);
}
