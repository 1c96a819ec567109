/*
 * Contract for upgrading a database, returning true on success.
 */
namespace Dalrotix.Upgrade;

public interface IUpgrader
{
    bool Upgrade(string connectionString);
}
