/*
 * Looks up an imported crawl by URL and time stamp, takes the first match if several rows qualify,
 * and fills its basic UI data from its stored serialized form before returning it.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Queries;

public sealed class FetchImportedPreviousWebsiteAuditCrawlQuery : IDatabaseQuery<WebsiteAuditCrawl>
{
    private readonly string _timeStamp;

    private readonly string _url;

    public FetchImportedPreviousWebsiteAuditCrawlQuery(string timeStamp, string url)
    {
        _timeStamp = timeStamp;
        _url = url;
    }

    public WebsiteAuditCrawl Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var websiteAuditCrawl = connection
            .Query<WebsiteAuditCrawl>(
                @"SELECT *
                      FROM WebsiteAuditCrawl
                      WHERE Url = @Url AND Imported = 1 AND TimeStamp = @TimeStamp",
                new { Url = _url, TimeStamp = _timeStamp }, transaction).FirstOrDefault();

        // When no row matches, the result is null, the deserialisation step is skipped and null is
        // returned.
        websiteAuditCrawl?.DeserializeBasicUIData();

        return websiteAuditCrawl;
    }
}
