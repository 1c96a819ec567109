/*
 * Remembers for the life of the process which sessions were saved as migrated, keyed by connection
 * string, so a migration step can be skipped once done.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Dalrotix.Core.WebsiteAuditor;

namespace Dalrotix.Core.Data;

public static class ProcessDatabaseSessionMigrationCache
{
	/// <summary>
	/// Ordinal comparison means connection strings that differ only in letter case count as
	/// separate entries.
	/// </summary>
	private static readonly HashSet<string> _migratedAudits = new(StringComparer.Ordinal);

	public static bool HasMigrated(ProcessDatabaseSession processDatabaseSession)
	{
		var conn = processDatabaseSession.ConnectionString;
		return _migratedAudits.Contains(conn);
	}

	public static void SaveAsMigrated(ProcessDatabaseSession processDatabaseSession)
	{
		var conn = processDatabaseSession.ConnectionString;
		_migratedAudits.Add(conn);
	}
}
