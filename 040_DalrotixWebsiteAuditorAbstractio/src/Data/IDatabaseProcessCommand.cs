/*
 * Command contract that is given a whole IDatabaseSession, not a connection.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Data;

public interface IDatabaseProcessCommand
{
    void Execute(IDatabaseSession databaseSession);
}
