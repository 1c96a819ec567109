/*
 * Builds query-builder filter lists for URL and resource reports. The first Build takes the column
 * groups valid for a report scope and crawl, and adds the caller's selected columns under
 * "Selected". It then makes sure a URL filter exists, adds scope- and keyword-specific filters and
 * then the remaining columns under their own group names. Last, it retypes an "XML Sitemap URL"
 * filter as plain text when sitemaps exist. The second Build resolves column names, bare or
 * prefixed, against URL, resource and Search Console columns in that order.
 */
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Sitemaps;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder
{
    public static class UrlResourceQueryBuilderFilters
    {
        public static List<QueryFilter> Build(WebsiteAuditCrawl websiteAuditCrawl, List<XmlSitemap> xmlSitemaps, List<string> columns, ReportUrlScope scope)
        {
            // Which groups and columns are offered depends on both the scope and the crawl passed
            // in.
            var validColumnGroups = DataBuilder.ColumnsGroups<UrlResource>(scope, websiteAuditCrawl);
            var query = new List<QueryFilter>();

            // Load the selected columns in to the query
            AddSelectedColumns(columns, query, validColumnGroups);

            // URL is prepended at index 0 unless a selected filter already has that label; a null
            // Label on any filter would throw here.
            if (query.TrueForAll(f => !f.Label.Equals("URL", System.StringComparison.Ordinal)))
            {
                var column = new Core.Reports.Column();
                column.DisplayName = "URL";
                column.PropertyName = "u.Url";
                column.Type = typeof(string);

                query.Insert(0, new QueryFilter(column, "Selected"));
            }


            // Only the All scope adds a URL type filter, as an enum select under the URL optgroup.
            if (scope == ReportUrlScope.All)
            {
                var column = new Core.Reports.Column();
                column.DisplayName = "URL Type";
                column.PropertyName = "u.UrlType";
                column.Type = typeof(UrlType);

                query.Add(new QueryFilter(column, "URL"));
            }

            // The Keyword filter is added only when the caller selected gsc.Keyword, and it goes
            // under Keywords rather than Selected.
            if (columns.Contains("gsc.Keyword"))
            {
                var column = new Core.Reports.Column();
                column.DisplayName = "Keyword";
                column.PropertyName = "gsc.Keyword";
                column.Type = typeof(string);

                query.Add(new QueryFilter(column, "Keywords"));
            }

            // Add the groups in to the query
            AddGroups(columns, query, validColumnGroups);

            // When sitemaps exist, only Type, Input and Placeholder of the "XML Sitemap URL"
            // filter change, turning it into free text; its Values are left as they were.
            if (xmlSitemaps.Count > 0)
            {
                var xmlSitemapUrls = query.FirstOrDefault(s => s.Label.Equals("XML Sitemap URL", System.StringComparison.Ordinal));
                if (null != xmlSitemapUrls)
                {
                    xmlSitemapUrls.Type = "string";
                    xmlSitemapUrls.Input = "text";
                    xmlSitemapUrls.Placeholder = "Enter a URL";
                }
            }

            return query;
        }

        /// <summary>
        /// Each name is tried against URL columns, then resource columns, then Search Console
        /// columns. It matches either a full PropertyName or the alias plus the bare name, so "Url"
        /// would match "u.Url". Unmatched names are skipped, output follows the input order, and
        /// these filters get no optgroup.
        /// </summary>
        public static List<QueryFilter> Build(List<string> columns)
        {
            // Build the available queries with the available database columns
            var availableUrl = DataBuilder.Columns<UrlResource>("u", ReportUrlScope.All);
            var availableResource = DataBuilder.Columns<WebsiteAuditor.Resources.Resource>("r", ReportUrlScope.All);
            var availableSearchConsole = DataBuilder.Columns<Google.GoogleSearchConsole.GoogleSearchConsoleData>("gsc", ReportUrlScope.All);
            var query = new List<QueryFilter>();
            var columnName = "";

            for (var i = 0; i < columns.Count; i++)
            {
                columnName = columns[i];

                var filter = availableUrl.FirstOrDefault(c => c.PropertyName.Equals(columnName, System.StringComparison.Ordinal)
                                                                    || c.PropertyName.Equals("u." + columnName, System.StringComparison.Ordinal));

                if (null == filter)
                {
                    filter = availableResource.FirstOrDefault(c => c.PropertyName.Equals(columnName, System.StringComparison.Ordinal) 
                                                                           || c.PropertyName.Equals("r." + columnName, System.StringComparison.Ordinal));

                    if (null == filter)
                    {
                        filter = availableSearchConsole.FirstOrDefault(c => c.PropertyName.Equals(columnName, System.StringComparison.Ordinal)
                                                                                   || c.PropertyName.Equals("gsc." + columnName, System.StringComparison.Ordinal));
                    }

                    if (null == filter) continue;
                }

                query.Add(new QueryFilter(filter));
            }

            return query;
        }

        /// <summary>
        /// Besides requiring a PropertyName absent from columns, this also skips any column already
        /// present as a filter Id. That way u.UrlType or gsc.Keyword, added earlier, are not
        /// repeated.
        /// </summary>
        private static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
        {
            if (null == groups || groups.Count == 0) return;

            foreach (var g in groups)
            {
                if (null != columns && columns.Count > 0 && null != g.Columns && g.Columns.Count > 0)
                {
                    foreach (var column in g.Columns)
                    {
                        // Add column if it does not already exist in the selected filters
                        if (columns.TrueForAll(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && !c.Equals(column.PropertyName, System.StringComparison.Ordinal))
                          && !filters.Exists(f => f.Id.Equals(column.PropertyName, System.StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, g.Name));
                        }
                    }
                }

                // Search any sub groups
                AddGroups(columns, filters, g.SubGroups);
            }
        }

        /// <summary>
        /// The filter-Id check here means a column listed in several groups is added under
        /// "Selected" only once.
        /// </summary>
        private static void AddSelectedColumns(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
        {
            if (null == columns || columns.Count == 0 || null == groups || groups.Count == 0) return;

            foreach (var g in groups)
            {
                if (null != g.Columns && g.Columns.Count > 0)
                {
                    foreach (var column in g.Columns)
                    {
                        // Add column if it does not already exist in the selected filters
                        if (columns.Exists(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && c.Equals(column.PropertyName, System.StringComparison.Ordinal))
                            && !filters.Exists(f => f.Id.Equals(column.PropertyName, System.StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, "Selected"));
                        }
                    }
                }

                // Search any sub groups
                AddSelectedColumns(columns, filters, g.SubGroups);
            }
        }
    }
}
