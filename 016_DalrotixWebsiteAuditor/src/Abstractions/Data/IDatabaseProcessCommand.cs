/*
 * A command that runs against a whole IDatabaseSession rather than a single connection.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseProcessCommand
{
	public void Execute(IDatabaseSession databaseSession);
}
