using System;
using System.Data;
using System.Linq;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Queries
{
    /// <summary>
    /// Selects the code-coverage columns a database is able to supply.
    /// </summary>
    /// <remarks>
    /// <c>UsedRuns</c> and <c>ContentHash</c> were added after the table, and an existing database
    /// keeps its old shape. So the select follows the schema: missing columns come back as NULL.
    /// </remarks>
    internal static class CodeCoverageListColumns
    {
        private static readonly string[] Optional = { "UsedRuns", "ContentHash" };

        /// <returns>The original blob, then <c>UsedRuns</c> and <c>ContentHash</c> where present and NULL where not.</returns>
        public static string Select(IDbConnection connection, IDbTransaction transaction, string table)
        {
            var present = connection.Query<string>(
                "SELECT name FROM pragma_table_info(@Table) WHERE name IN @Optional",
                new { Table = table, Optional }, transaction)
                .ToHashSet(StringComparer.Ordinal);

            var columns = new System.Text.StringBuilder("SerializedRanges");
            foreach (var name in Optional)
            {
                // E.g. with only UsedRuns present this gives "SerializedRanges, UsedRuns, NULL AS
                // ContentHash". The column order stays fixed either way.
                columns.Append(", ").Append(present.Contains(name) ? name : "NULL AS " + name);
            }

            return columns.ToString();
        }
    }
}
