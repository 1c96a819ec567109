/*
 * Stores and reads the links between a code-coverage entity's UrlHash and other resource UrlHashes
 * in the SQLite table CodeCoverageMember, with a Kind column that keeps script links apart from
 * style-sheet links. Writers call EnsureTable first, which creates the table and its index on the
 * first write, and then Insert adds one row per member. UrlHashesOf and ReadAll check TableExists
 * first. On an older database without the table they therefore return only the entity's own hash
 * or an empty dictionary instead of failing. Every statement runs on the caller's connection and
 * transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Dapper;

using Dalrotix.Common.Data;
using Dalrotix.Core.Frontend;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Commands
{
    /// <summary>
    /// The many-to-many from resources onto the code coverage entities hanging off them.
    /// </summary>
    internal static class CodeCoverageMembers
    {
        /// <summary>
        /// IF NOT EXISTS makes a second run of this statement a no-op.
        /// </summary>
        public const string IndexSql = "CREATE INDEX IF NOT EXISTS index_CodeCoverageMember_Kind_EntityUrlHash ON CodeCoverageMember (Kind, EntityUrlHash)";

        public static CodeCoverageMemberKind KindOf<T>() where T : BaseCodeCoverageEntity
        {
            // Any T other than ParsedScript maps to ParsedStyleSheet, including any further
            // subclass of the base entity.
            return typeof(T) == typeof(ParsedScript)
                ? CodeCoverageMemberKind.ParsedScript
                : CodeCoverageMemberKind.ParsedStyleSheet;
        }

        /// <remarks>
        /// Checks the schema, since databases recorded before the table existed don't have it.
        /// </remarks>
        public static bool TableExists(IDbConnection connection, IDbTransaction transaction)
        {
            // COUNT over sqlite_master is 0 or 1 for this name, so the result is true exactly when
            // the table is present.
            return connection.ExecuteScalar<long>(
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'CodeCoverageMember'",
                transaction: transaction) > 0;
        }

        /// <remarks>
        /// Creates the table and its index when the database doesn't have them yet.
        /// </remarks>
        public static void EnsureTable(IDbConnection connection, IDbTransaction transaction)
        {
            // Only the table is checked, so a database that has the table is assumed to have the
            // index too.
            if (TableExists(connection, transaction))
            {
                return;
            }

            connection.Execute(SqliteSqlBuilder.CreateTable<CodeCoverageMember>(), transaction: transaction);
            // The index is created after the table because CREATE INDEX needs the table to exist.
            connection.Execute(IndexSql, transaction: transaction);
        }

        public static void Insert(
            IDbConnection connection,
            IDbTransaction transaction,
            CodeCoverageMemberKind kind,
            long entityUrlHash,
            IReadOnlyCollection<long> members)
        {
            // An entity with no members writes nothing.
            if (members.Count == 0)
            {
                return;
            }

            // Dapper runs the insert once per element of the sequence, so n members produce n rows
            // that share Kind and EntityUrlHash.
            connection.Execute(
                "INSERT INTO CodeCoverageMember (Kind, EntityUrlHash, MemberUrlHash) VALUES (@Kind, @EntityUrlHash, @MemberUrlHash)",
                members.Select(member => new { Kind = (int)kind, EntityUrlHash = entityUrlHash, MemberUrlHash = member }),
                transaction);
        }

        /// <returns>
        /// The members of <paramref name="entityUrlHash"/> - the entity's own hash first, then
        /// every URL's that shares its content.
        /// </returns>
        public static List<long> UrlHashesOf(
            IDbConnection connection,
            IDbTransaction transaction,
            long entityUrlHash)
        {
            // The entity's own hash is always at index 0, so a count of 1 means no members were
            // recorded; CodeCoverageDrillDown relies on this.
            var hashes = new List<long> { entityUrlHash };

            if (!TableExists(connection, transaction))
            {
                return hashes;
            }

            // The query is not filtered by Kind, so member rows of either kind for this hash are
            // appended.
            hashes.AddRange(connection.Query<long>(
                "SELECT MemberUrlHash FROM CodeCoverageMember WHERE EntityUrlHash = @EntityUrlHash",
                new { EntityUrlHash = entityUrlHash },
                transaction));

            return hashes;
        }

        // members keyed by the entity's UrlHash
        public static Dictionary<long, List<long>> ReadAll(
            IDbConnection connection,
            IDbTransaction transaction,
            CodeCoverageMemberKind kind)
        {
            var members = new Dictionary<long, List<long>>();

            if (!TableExists(connection, transaction))
            {
                return members;
            }

            // Ordering by rowid keeps each entity's members in the order they were inserted.
            var rows = connection.Query<(long EntityUrlHash, long MemberUrlHash)>(
                "SELECT EntityUrlHash, MemberUrlHash FROM CodeCoverageMember WHERE Kind = @Kind ORDER BY rowid",
                new { Kind = (int)kind },
                transaction);

            foreach (var (entityUrlHash, memberUrlHash) in rows)
            {
                // The first row seen for an entity creates its list, and later rows append to the
                // same list.
                if (!members.TryGetValue(entityUrlHash, out var list))
                {
                    members[entityUrlHash] = list = new List<long>();
                }

                list.Add(memberUrlHash);
            }

            return members;
        }
    }
}
