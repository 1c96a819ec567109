/*
 * Pages through internal links, 5000 rows at a time, ordered by target URL. Each link is joined to
 * its target URL resource, its link text and its parent URL resource. Rows are grouped by
 * HtmlNodeUrlTextHash, so each distinct value yields one row. Dapper maps the columns onto
 * LinkExplorerRow.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.WebsiteAuditor.Links.Query
{
    public sealed class LinkExplorerQuery : IDatabaseQuery<IEnumerable<LinkExplorerQuery.LinkExplorerRow>>
    {
        private readonly int _pageNumber;

        public LinkExplorerQuery(int pageNumber)
        {
            _pageNumber = pageNumber;
        }

        public IEnumerable<LinkExplorerRow> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var query = @"SELECT u.HttpStatus, u.Url, lt.Text, lt.NonDescriptiveText, p.Url as ParentUrl, l.IsNofollow, l.IsImage, l.Location, l.HasLinkEquity
                        FROM UrlResource u
                        INNER JOIN Link l on l.HrefHash = u.UrlHash
                        INNER JOIN LinkText lt on lt.TextHash = l.TextHash
                        INNER JOIN UrlResource p on p.UrlHash = l.ParentUrlHash
                        WHERE l.IsInternal = 1
                        GROUP BY HtmlNodeUrlTextHash 
                        ORDER BY u.Url
                        LIMIT 5000";
            // Page numbers of 1 or less read from the start. Page 3, for example, gives an offset
            // of (3 - 1) * 5000 = 10000.
            var offset = 0;
            if (this._pageNumber > 1)
            {
                offset = (this._pageNumber - 1) * 5000;
            }

            if (offset > 0)
            {
                // OFFSET is added only when positive and goes after the LIMIT already in the query
                // text.
                query += $" OFFSET {offset}";
            }

            return connection.Query<LinkExplorerRow>(query, transaction: transaction);
        }

        /// <summary>
        /// One link row: target URL and status, link text, parent URL, and the link's flags and
        /// location.
        /// </summary>
        public class LinkExplorerRow
        {
            public int HttpStatus { get; set; }
            public string Url { get; set; }
            public string Text { get; set; }
            public bool NonDescriptiveText { get; set; }
            public string ParentUrl { get; set; }
            public bool IsNofollow { get; set; }
            public bool IsImage { get; set; }
            public LinkLocation Location { get; set; }
            public bool HasLinkEquity { get; set; }
        }
    }
}
