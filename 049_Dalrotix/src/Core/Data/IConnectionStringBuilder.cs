/*
 * Contract for building read-write or read-only connection strings from a database path, with
 * Remove taking the same path.
 */
namespace Dalrotix.Core.Data;

public interface IConnectionStringBuilder
{
    string ReadWrite(string databasePath);
    string ReadOnly(string databasePath);
    void Remove(string databasePath);
}
