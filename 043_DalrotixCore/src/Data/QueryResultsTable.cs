/*
 * Turns a QueryResults into an HTML fragment using "ui" CSS classes. There are three outcomes: a
 * failed query gives a negative message box holding its error, a successful query with no rows
 * gives a positive message, and any other result gives a table. The table's header comes from
 * Columns and it has one body row per item. Every value goes through WebUtility.HtmlEncode, so
 * characters such as < and & show as text, not markup.
 */
using Dalrotix.Common.Extensions.Collections;
using System.Net;
using System.Text;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Data;

internal static class QueryResultsTable
{
    public static string Build(QueryResults results)
    {
        // Failure is checked first, so Items and Columns are never read for a failed query. A null
        // Error leaves the paragraph empty.
        if (!results.Success)
        {
            var error = new StringBuilder();
            error.AppendLine(@"<div class=""ui negative message"">");
            error.AppendLine($@"<div class=""header"">Whoa...that's some dodgy SQL!</div><p>{WebUtility.HtmlEncode(results.Error?.ToString())}</p>");
            error.AppendLine("</div>");
            return error.ToString();
        }

        // When there are no rows, the column names are not shown either.
        if (!results.Items.HasItems())
        {
            var error = new StringBuilder();
            error.AppendLine(@"<div class=""ui positive message"">");
            error.AppendLine($@"<p>Query run succesfully, but no data was returned!</p>");
            error.AppendLine("</div>");
            return error.ToString();
        }

        var table = new StringBuilder();
        table.AppendLine(@"<table class=""ui table celled very compact"">");

        //Header info
        table.AppendLine("<thead>");
        table.AppendLine("<tr>");
        // The header cell count comes from Columns alone.
        for (var i = 0; i < results.Columns.Count; i++)
        {
            var col = results.Columns[i];

            //Append start tag
            table.Append("<th>");

            //Get value
            table.Append(WebUtility.HtmlEncode(col?.ToString()));

            //Append end tag
            table.Append("</th>");
        }

        table.AppendLine("</tr>");
        table.AppendLine("</thead>");

        //Table info
        table.AppendLine("<tbody>");
        for (var y = 0; y < results.Items.Count; y++)
        {
            var row = results.Items[y];
            table.AppendLine("<tr>");

            // Each row's cell count comes from the row itself, not from Columns: with three
            // columns, a row of two values gets two td cells.
            for (var x = 0; x < row.Count; x++)
            {
                // A null value gives an empty cell.
                var col = row[x];

                //Append start tag
                table.Append("<td>");

                //Get value
                table.Append(WebUtility.HtmlEncode(col?.ToString()));

                //Append end tag
                table.Append("</td>");
            }
            table.AppendLine("</tr>");
        }

        table.AppendLine("</tbody>");
        table.AppendLine("</table>");

        return table.ToString();
    }
}
