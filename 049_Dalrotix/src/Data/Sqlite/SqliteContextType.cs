/*
 * Distinguishes the reader and writer kinds of SQLite context.
 */
namespace Dalrotix.Data.Sqlite;

public enum SqliteContextType
{
    Reader,
    Writer,
}
