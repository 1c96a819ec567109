using System.Globalization;
using Dapper;
using Dalrotix.Core.Frontend;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands;

// Reference counting for the entity tables that HAVE code coverage members, on one
// connection: a link to an entity's own URL or to any of its members counts the
// linking page once.
internal static class MergedCoverageReferences
{
    // Each linking page counts ONCE per entity, hence the set rather than a plain join:
    // a page linking to both a member and the entity URL, or to two members of one
    // entity, still counts one reference. A page counts as wasted when any of its
    // links to the entity has WastedPercentage = 100.
    public static Dictionary<T, (int IncomingReferences, int WastedIncomingReferences)> Count<T>(
        System.Data.IDbConnection connection, System.Data.IDbTransaction? transaction, IEnumerable<T> batch)
        where T : BaseCodeCoverageEntity
    {
        // Only entities with members are counted here; the caller counts the rest.
        var entities = new Dictionary<long, T>();
        // Entities are keyed by UrlHash, so two batch entries with the same hash keep only the
        // last one; the query results map back through that single entry.
        foreach (var entity in batch)
        {
            if (entity.HasMembers)
            {
                entities[entity.UrlHash] = entity;
            }
        }

        var counts = new Dictionary<T, (int, int)>();

        // With no member-bearing entities or no coverage member table, the result is empty and
        // every entity falls back to the caller's plain per-URL count.
        if (entities.Count == 0 || !CodeCoverageMembers.TableExists(connection, transaction))
        {
            return counts;
        }

        // Passed as one JSON array and read through json_each rather than a Dapper IN list.
        var hashes = "[" + string.Join(',', entities.Keys.Select(k => k.ToString(CultureInfo.InvariantCulture))) + "]";

        // Kind limits the member rows to the entity type being counted, so script and stylesheet
        // members sharing an entity hash do not mix.
        var countsPerEntity = connection.Query<(long UrlHash, int IncomingReferences, int WastedIncomingReferences)>(Sql,
            new { Rows = hashes, Kind = (int)CodeCoverageMembers.KindOf<T>() }, transaction);

        foreach (var count in countsPerEntity)
        {
            // Every returned UrlHash comes from the Rows list, so the lookup always finds its
            // entity.
            counts[entities[count.UrlHash]] = (count.IncomingReferences, count.WastedIncomingReferences);
        }

        // Entities with members but no linking rows get zero references.
        foreach (var entity in entities.Values)
        {
            // TryAdd keeps counts already set by the query and only fills in entities with no
            // matching Resource row, so these never fall back to the plain count.
            counts.TryAdd(entity, (0, 0));
        }

        return counts;
    }

    // Each entity's own URL and its member URLs, joined to Resource and counted per
    // distinct linking page.
    private const string Sql = """

            WITH Rows(EntityUrlHash) AS (SELECT value FROM json_each(@Rows)),
            Urls(EntityUrlHash, UrlHash) AS (
                SELECT EntityUrlHash, EntityUrlHash FROM Rows
                UNION
                SELECT m.EntityUrlHash, m.MemberUrlHash
                FROM CodeCoverageMember m JOIN Rows ON Rows.EntityUrlHash = m.EntityUrlHash
                WHERE m.Kind = @Kind
            )
            SELECT
                u.EntityUrlHash,
                COUNT(DISTINCT r.ParentUrlHash) AS IncomingReferences,
                COUNT(DISTINCT CASE WHEN r.WastedPercentage = 100 THEN r.ParentUrlHash END) AS WastedIncomingReferences
            FROM Urls u JOIN Resource r ON r.UrlHash = u.UrlHash
            GROUP BY u.EntityUrlHash
            """;
}
