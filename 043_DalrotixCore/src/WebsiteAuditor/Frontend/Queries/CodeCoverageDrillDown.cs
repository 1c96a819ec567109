using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dalrotix.Core.WebsiteAuditor.Frontend.Commands;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Frontend.Queries
{
    /// <summary>
    /// Widens the resource predicate of the code-coverage drill-downs to every URL that shares
    /// the resource's content.
    /// </summary>
    /// <remarks>
    /// The predicate the record carries is a single equality on one resource's <c>UrlHash</c>, so this
    /// pass widens it to <c>IN</c> over every URL that shares that content.
    /// </remarks>
    internal static class CodeCoverageDrillDown
    {
        public const string ReferencingHintId = "InternalUrlsWithResourcesByParserResourceUrlHash";
        public const string WastedReferencingHintId = "InternalUrlsWithWastedResourcesByParserResourceUrlHash";
        private const string ResourceUrlHashField = "r.UrlHash";

        /// <summary>
        /// Widens the resource predicate over duplicate content.
        /// </summary>
        public static void ExpandMembers(string hintId, IList<Predicate> predicates, IDbConnection connection)
        {
            // Only the two code-coverage drill-downs are widened; any other hint is left
            // untouched.
            if (predicates == null || (hintId != ReferencingHintId && hintId != WastedReferencingHintId))
            {
                return;
            }

            foreach (var predicate in predicates)
            {
                if (!string.Equals(predicate.Field, ResourceUrlHashField, StringComparison.Ordinal)
                    || predicate.PredicateOperator != PredicateOperator.Equal)
                {
                    continue;
                }

                // A value that isn't an integer is left as it is.
                if (!long.TryParse(predicate.Value?.ToString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var urlHash))
                {
                    continue;
                }

                // The entity's own hash always comes first, so a count of 1 means it has no
                // members.
                var hashes = CodeCoverageMembers.UrlHashesOf(connection, null, urlHash);

                // Nothing to widen: the resource stands alone.
                if (hashes.Count == 1)
                {
                    // Only the first matching predicate is considered; the method returns after it
                    // either way.
                    return;
                }

                // The single value becomes a comma list of hashes, e.g. "12,-5,77", compared as
                // integers.
                predicate.PredicateOperator = PredicateOperator.In;
                predicate.DataType = FieldDataType.Integer;
                predicate.Value = string.Join(',', hashes.Select(h => h.ToString(CultureInfo.InvariantCulture)));
                return;
            }
        }
    }
}
