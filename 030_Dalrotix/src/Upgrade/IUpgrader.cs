/*
 * Contract for a single upgrade run against a connection string, returning a boolean.
 */
namespace Dalrotix.Upgrade
{
    public interface IUpgrader
    {
        bool Upgrade(string connectionString);
    }
}
