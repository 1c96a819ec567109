/*
 * Reports how many audits have a crawl linked to a given Google account, through either the
 * analytics or the search console account column. It also returns a sample of up to five of those
 * audits. The count runs first, and the second query runs only when that count is positive.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchWebsiteAuditsUsingGoogleAccountQuery : IDatabaseQuery<FetchWebsiteAuditsUsingGoogleAccountQuery.WebsiteAuditsUsingGoogleAccount>
{
    private readonly int _googleAccountId;

    /// <summary>
    /// Total holds the full count of distinct audits, while WebsiteAudits holds at most five of
    /// them. The constructor starts the list empty, so callers get an empty list, not null, when
    /// Total is 0.
    /// </summary>
    public class WebsiteAuditsUsingGoogleAccount
    {
        public int Total { get; set; }

        public List<WebsiteAudit> WebsiteAudits { get; set; }

        public WebsiteAuditsUsingGoogleAccount() 
        { 
            WebsiteAudits = new List<WebsiteAudit>();
        }
    }

    public FetchWebsiteAuditsUsingGoogleAccountQuery(int googleAccountId)
    {
        _googleAccountId = googleAccountId;
    }

    public WebsiteAuditsUsingGoogleAccount Execute(IDbConnection connection, IDbTransaction transaction)
    {
        WebsiteAuditsUsingGoogleAccount result = new WebsiteAuditsUsingGoogleAccount();

        // Get number of Projects using Google Account
        result.Total = connection.ExecuteScalar<int>(
            sql: "SELECT COUNT(DISTINCT WebsiteAuditId) FROM WebsiteAuditCrawl WHERE GoogleAnalyticsAccountId = @Id OR GoogleSearchConsoleAccountId = @Id",
            param: new { Id = _googleAccountId },
            transaction: transaction);

        if (result.Total > 0)
        {
            // Get Projects using Google Account
            result.WebsiteAudits = connection.Query<WebsiteAudit>(
                sql: "SELECT * FROM WebsiteAudit WHERE Id IN (SELECT WebsiteAuditId FROM WebsiteAuditCrawl WHERE GoogleAnalyticsAccountId = @Id OR GoogleSearchConsoleAccountId = @Id) LIMIT 5",
                param: new { Id = _googleAccountId },
                commandType: CommandType.Text,
                transaction: transaction).AsList();
        }

        return result;
    }
}
