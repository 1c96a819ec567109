/*
 * Request body for the content search explorer. It extends the crawl request with a page number,
 * chosen columns, a filter rule with predicates, a sort order and a sheet name. Updated is read
 * from JSON through BooleanConverter.
 */
using Dalrotix.Core.WebsiteAuditor.Models.Requests;
using System.Text.Json.Serialization;
using Dalrotix.Core.Extensions;
using Dalrotix.Json.Convertors;
using static Dalrotix.Core.QueryBuilder.QueryFilter;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Collections.Generic;

namespace Dalrotix.Core.ContentSearch.Requests
{
    public class ContentSearchExplorerRequest : WebsiteAuditCrawlRequest
    {
        public int PageNumber { get; set; }

        public List<string> Columns { get; set; }

        public Core.QueryBuilder.QueryFilter.Rule Rule { get; set; }

        public List<Predicate> Predicates { get; set; }

        public List<Sort> Sort { get; set; }

        public string SheetName { get; set; }

        [JsonConverter(typeof(BooleanConverter))]
        public bool Updated { get; set; }
    }
}
