/*
 * Settings read by SqliteBackup: an optional logger, the source file path and the destination file
 * path.
 */
using Serilog;

namespace Dalrotix.Data.Sqlite.Backup;

public sealed class SqliteBackupOptions
{
    public ILogger Logger { get; set; }
    public string SourceDatabasePath { get; set; }
    public string DestinationDatabasePath { get; set; }
}
