/*
 * Loads the stored Html row for one URL hash; LIMIT 1 with FirstOrDefault gives at most one row,
 * or null when none matches, and the HTML comes back as stored.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Core.WebsiteAuditor.HtmlData;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Html.Queries;

public sealed class GetRawUrlHtmlQuery : IDatabaseQuery<HtmlData.Html>
{
    private readonly long _urlHash;

    public GetRawUrlHtmlQuery(long urlHash) => _urlHash = urlHash;

    public HtmlData.Html Execute(IDbConnection connection, IDbTransaction transaction) =>
        connection.Query<HtmlData.Html>("SELECT * FROM Html WHERE UrlHash = @UrlHash LIMIT 1",
                new { UrlHash = _urlHash }, transaction)
            .FirstOrDefault();
}
