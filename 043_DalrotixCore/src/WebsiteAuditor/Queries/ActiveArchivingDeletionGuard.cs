/*
 * Builds a SQL predicate, and the values it binds, that lets a crawl row through unless it is in
 * the Archiving state with an archiving start time that SQLite can read and that is newer than 24
 * hours. Callers put NotBeingArchivedSql into a WHERE clause and bind the two values from
 * Parameters as @ArchivingState and @ArchivingStaleBefore.
 */
using System.Globalization;
using Dalrotix.WebsiteAuditor.Abstractions.Archiving;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

/// <summary>
/// Guards shared rows during SQL-only archived audit deletion.
/// </summary>
public static class ActiveArchivingDeletionGuard
{
    public static readonly TimeSpan StaleArchivingAfter = TimeSpan.FromHours(24);

    public static string NotBeingArchivedSql(string crawlAlias)
    {
        return $"""
            ({crawlAlias}.CloudArchiveState IS NULL
                OR {crawlAlias}.CloudArchiveState != @ArchivingState
                OR datetime({crawlAlias}.ArchivingStartedAt) IS NULL
                OR datetime({crawlAlias}.ArchivingStartedAt) < datetime(@ArchivingStaleBefore))
            """;
    }

    /// <summary>
    /// The cutoff is now minus 24 hours, written as "yyyy-MM-dd HH:mm:ss" so that datetime() in the
    /// predicate can read it; now at 10:00 gives 10:00 the day before.
    /// </summary>
    public static (int ArchivingState, string ArchivingStaleBefore) Parameters(DateTime now)
    {
        return ((int)CloudArchiveState.Archiving,
            (now - StaleArchivingAfter).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }
}
