/*
 * Counts links by their IsJavaScript render status and turns the counts into display rows. The
 * three classes run the same steps and differ only in the link filter: all links, internal links
 * only (IsInternal = 1), or external links only (IsInternal = 0). Each one seeds one row per
 * status No, Created and Modified, named by splitting the enum name at its capitals. It then
 * writes each grouped count into the row whose name matches.
 */
using Dalrotix.Common.Extensions;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    /// <summary>
    /// Counts every link whose IsJavaScript value is above -1.
    /// </summary>
    public class FetchLinkRenderStatusAggregateQuery: ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Name holds the raw IsJavaScript integer and Value holds its count. The descending
            // order does not reach the result, whose order is fixed by the seeding below.
            var sql = "SELECT IsJavaScript as Name, COUNT(0) as Value FROM Link WHERE IsJavaScript > -1 GROUP BY IsJavaScript ORDER BY COUNT(0) DESC";
            var rows = connection.Query<Reports.Display.NameIntValueIntItem>(sql, transaction: transaction);
            var result = new List<PropertyCountItem>();
            // Seeding all three statuses keeps each one in the result even when no link has it.
            // Such a row keeps the Count it was created with.
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.No.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.Created.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.Modified.ToString().SplitCamelCase() });
            foreach (var item in rows)
            {
                // Any IsJavaScript value not among the three seeded names, -1 included, makes
                // First throw. This query filters out -1.
                string name = ((JavaScriptLinkStatus)item.Name).ToString().SplitCamelCase();
                // Both names pass through the same ToString and SplitCamelCase steps, so an
                // ordinal match pairs each grouped row with its seeded entry. Example: a row with
                // Name 1 and Value 40 sets Count 40 on the entry for whichever status has the
                // value 1.
                result.First(s => s.Name.Equals(name,StringComparison.Ordinal)).Count = item.Value;
            }
           return result;
        }
    }
    /// <summary>
    /// Same steps as the class above, limited to links marked IsInternal = 1.
    /// </summary>
    public class FetchInternalLinkRenderStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = "SELECT IsJavaScript as Name, COUNT(0) as Value FROM Link WHERE IsJavaScript > -1 AND IsInternal = 1 GROUP BY IsJavaScript ORDER BY COUNT(0) DESC";
            var rows = connection.Query<Reports.Display.NameIntValueIntItem>(sql, transaction: transaction);
            var result = new List<PropertyCountItem>();
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.No.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.Created.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.Modified.ToString().SplitCamelCase() });
            foreach (var item in rows)
            {
                string name = ((JavaScriptLinkStatus)item.Name).ToString().SplitCamelCase();
                result.First(s => s.Name.Equals(name, StringComparison.Ordinal)).Count = item.Value;
            }
            return result;
        }
    }
    /// <summary>
    /// Same steps again, limited to links marked IsInternal = 0.
    /// </summary>
    public class FetchExternalLinkRenderStatusAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var sql = "SELECT IsJavaScript as Name, COUNT(0) as Value FROM Link WHERE IsJavaScript > -1 AND IsInternal = 0 GROUP BY IsJavaScript ORDER BY COUNT(0) DESC";
            var rows = connection.Query<Reports.Display.NameIntValueIntItem>(sql, transaction: transaction);
            var result = new List<PropertyCountItem>();
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.No.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.Created.ToString().SplitCamelCase() });
            result.Add(new PropertyCountItem() { Name = JavaScriptLinkStatus.Modified.ToString().SplitCamelCase() });
            foreach (var item in rows)
            {
                string name = ((JavaScriptLinkStatus)item.Name).ToString().SplitCamelCase();
                result.First(s => s.Name.Equals(name, StringComparison.Ordinal)).Count = item.Value;
            }
            return result;
        }
    }
}
