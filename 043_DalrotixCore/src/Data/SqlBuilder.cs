/*
 * Builds SQL statement text for the LinkStats and UrlHints tables. LinkStats inserts come either
 * as one parameterised row or as one multi-row statement with the values written as literals. The
 * UrlHints statements come from reflection over the public instance properties of UrlHints.
 * UrlHash and WebsiteAuditCrawlId are integer key columns. Every other property becomes an INTEGER
 * column holding 1 when the property is non-null and 0 otherwise, so a new property on UrlHints
 * turns into a column in the create, insert and update text alike.
 */
using System.Reflection;
using System.Text;
using Dalrotix.Core.Hints;

namespace Dalrotix.Core.Data;

public sealed class SqlBuilder : Dalrotix.Common.Data.SqliteSqlBuilder
{
    /// <summary>
    /// Forms a parameterised SQL statement that inserts or replaces one row of the LinkStats table.
    /// </summary>
    /// <returns>An SQL statement for insertion.</returns>
    public static string BulkInsertLinkStats2()
    {
        // The pooled builder goes back to the pool in finally, after ToString has produced the
        // returned string.
        var sb = ObjectPools.StringBuilderPool.Get();
        try
        {
            // Each column has an @parameter with the same name, so the statement can run once per
            // row with an object whose properties carry those names. REPLACE overwrites any
            // existing row that collides on a unique key.
            sb.Append("REPLACE INTO LinkStats (HrefHash,InternalInlinkCount,InternalInlinkUrlCount,InternalFollowInlinkCount,InternalFollowedInlinkUrlCount,InternalNofollowedInlinkUrlCount,InternalNofollowInlinkCount,InternalFollowContentInlinkCount,InternalNofollowContentInlinkCount,IncomingLinksAreMixOfFollowAndNofollow,FollowInlinksWithNonDescriptiveText,JavaScriptLinkCount) ");
            sb.Append("VALUES ");
            sb.Append("(@HrefHash, @InternalInlinkCount, @InternalInlinkUrlCount, @InternalFollowInlinkCount, @InternalFollowedInlinkUrlCount, @InternalNofollowedInlinkUrlCount, @InternalNofollowInlinkCount, @InternalFollowContentInlinkCount, @InternalNofollowContentInlinkCount, @IncomingLinksAreMixOfFollowAndNofollow, @FollowInlinksWithNonDescriptiveText, @JavaScriptLinkCount)");

            return sb.ToString();
        }
        finally
        {
            Dalrotix.Core.ObjectPools.Return(sb);
        }
    }

    /// <summary>
    /// Writes each item as a literal tuple followed by a comma, then overwrites the last character.
    /// For two items the tail reads "VALUES (h1,...),(h2,...) ".
    /// </summary>
    public static string BulkInsertLinkStats(IEnumerable<Dalrotix.Core.WebsiteAuditor.Links.Caching.LinkStats> linkStats)
    {
        var sb = ObjectPools.StringBuilderPool.Get();
        try
        {
            sb.Append("REPLACE INTO LinkStats (HrefHash,InternalInlinkCount,InternalInlinkUrlCount,InternalFollowInlinkCount,InternalFollowedInlinkUrlCount,InternalNofollowedInlinkUrlCount,InternalNofollowInlinkCount,InternalFollowContentInlinkCount,InternalNofollowContentInlinkCount,IncomingLinksAreMixOfFollowAndNofollow,FollowInlinksWithNonDescriptiveText,JavaScriptLinkCount) ");
            sb.Append("VALUES ");

            foreach (var item in linkStats)
            {
                // Values are written culture-invariantly.
                sb.Append('(');
                sb.Append(item.HrefHash.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(System.Globalization.CultureInfo.InvariantCulture, $",{item.InternalInlinkCount},{item.InternalInlinkUrlCount},{item.InternalFollowInlinkCount},{item.InternalFollowedInlinkUrlCount},{item.InternalNofollowedInlinkUrlCount},{item.InternalNofollowInlinkCount},{item.InternalFollowContentInlinkCount},{item.InternalNofollowContentInlinkCount},{item.IncomingLinksAreMixOfFollowAndNofollow},{item.FollowInlinksWithNonDescriptiveText},{item.JavaScriptLinkCount}),");
            }

            // Turns the comma after the final tuple into a space.
            sb[^1] = ' ';

            // insert final string version of our statement
            return sb.ToString();
        }
        finally
        {
            Dalrotix.Core.ObjectPools.Return(sb);
        }
    }

    /// <summary>
    /// Returns null when the first element is missing or null. Columns and values come from the
    /// same property array, so their order lines up. Each row gives the two key properties as raw
    /// values and every other property as 1 or 0. Example: UrlHash 42, WebsiteAuditCrawlId 7, one
    /// non-null hint and one null hint give 42, 7, 1 and 0, in property order.
    /// </summary>
    public static string InsertForUrlHintsTable(IEnumerable<UrlHints>? list)
    {
        var properties = typeof(UrlHints).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var sb = new StringBuilder();

        if (list.FirstOrDefault() == null)
        {
            return null;
        }

        sb.Append("INSERT INTO 'UrlHints' (");
        var sbCols = new StringBuilder();
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            sbCols.Append(property.Name);
            sbCols.Append(',');
        }

        Dalrotix.Common.Extensions.StringBuilderExtensions.TrimComma(sbCols);
        sb.Append($"{sbCols}) VALUES ");

        var sbValues = new StringBuilder();

        foreach (var item in list)
        {
            // AppendLine puts a line break after each opening parenthesis, which SQL treats as
            // whitespace.
            sbValues.AppendLine("(");
            var sbVals = new StringBuilder();

            for (var i = 0; i < properties.Length; i++)
            {
                var property = properties[i];
                var val = property.GetValue(item);

                if (string.Equals(property.Name, nameof(UrlHints.WebsiteAuditCrawlId), StringComparison.Ordinal)
                    || string.Equals(property.Name, nameof(UrlHints.UrlHash), StringComparison.Ordinal))
                {
                    sbVals.Append($"{val},");
                    continue;
                }

                if (property.GetValue(item) != null)
                {
                    sbVals.Append("1,");
                }
                else
                {
                    sbVals.Append("0,");
                }
            }

            Dalrotix.Common.Extensions.StringBuilderExtensions.TrimComma(sbVals);
            sbValues.Append($"{sbVals}),");
            sbVals.Clear();
            sbVals = null!;
        }

        Dalrotix.Common.Extensions.StringBuilderExtensions.TrimComma(sbValues);
        sb.Append($"{sbValues}");
        sbValues.Clear();
        sbValues = null!;

        return sb.ToString();
    }

    /// <summary>
    /// Emits one UPDATE per item, each ending in a semicolon, that sets to 1 only the hint columns
    /// whose property is non-null. A null property leaves its column unchanged and never resets it
    /// to 0. An item with no non-null hints adds nothing, and an empty list gives an empty string.
    /// </summary>
    public static string UpdateForUrlHintsTable(IEnumerable<UrlHints> list)
    {
        var properties = typeof(UrlHints).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var sb = new StringBuilder();

        foreach (var item in list)
        {
            var sbUpdate = new StringBuilder();
            for (var i = 0; i < properties.Length; i++)
            {
                var property = properties[i];

                if (string.Equals(property.Name, nameof(UrlHints.UrlHash), StringComparison.Ordinal)) continue;
                if (string.Equals(property.Name, nameof(UrlHints.WebsiteAuditCrawlId), StringComparison.Ordinal)) continue;
                if (property.GetValue(item) == null) continue;

                sbUpdate.Append($"{property.Name} = 1,");
            }

            if (sbUpdate.Length > 0)
            {
                sb.Append($"UPDATE 'UrlHints' SET ");
                Dalrotix.Common.Extensions.StringBuilderExtensions.TrimComma(sbUpdate);
                // FormattableString.Invariant formats UrlHash culture-invariantly in the WHERE
                // clause.
                sb.Append(System.FormattableString.Invariant($"{sbUpdate} WHERE UrlHash = {item.UrlHash};"));
            }
            sbUpdate.Clear();
            sbUpdate = null!;
        }

        return sb.ToString();
    }

    /// <summary>
    /// The two key columns are written first and skipped inside the loop, so they lead the table
    /// whatever order reflection returns. Each remaining property adds one quoted INTEGER column,
    /// with a tab between name and type.
    /// </summary>
    public static string CreateTableForUrlHintsTable()
    {
        var properties = typeof(UrlHints).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var sb = new StringBuilder();
        sb.AppendLine("CREATE TABLE IF NOT EXISTS 'UrlHints' (");
        sb.Append("'UrlHash'\tINTEGER,");
        sb.Append("'WebsiteAuditCrawlId'\tINTEGER,");
        for (var i = 0; i < properties.Length; i++)
        {
            var property = properties[i];
            if (string.Equals(property.Name, nameof(UrlHints.UrlHash), StringComparison.Ordinal)) continue;
            if (string.Equals(property.Name, nameof(UrlHints.WebsiteAuditCrawlId), StringComparison.Ordinal)) continue;

            try
            {
                sb.Append($"'{property.Name}'\tINTEGER,");
            }
            catch
            {
            }
        }

        // Replaces the comma after the last column with a space before the closing ");".
        sb[^1] = ' ';

        sb.Append(')');
        sb.Append(';');

        return sb.ToString();
    }
}
