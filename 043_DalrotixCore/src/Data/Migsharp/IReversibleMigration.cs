/*
 * A migration that also supplies Down to undo its Up changes.
 */
namespace Dalrotix.Core.Data.Migsharp;

public interface IReversibleMigration : IMigration
{
	void Down(IDatabase db);
}
