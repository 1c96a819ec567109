/*
 * Builds per-status crawl counts laid out by crawl depth for a report, filtered by URL scope and
 * optionally by template and segment. Each concrete query fixes one ReportUrlScope in its
 * constructor and forwards Execute to the shared abstract base. The base composes SQL that buckets
 * depths in the database, then reshapes the grouped rows into one list per crawl status, indexed
 * by depth. The abstract class holds all state, set once at construction and only read during
 * Execute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries
{
    public class FetchAllCrawlStatusByDepthAggregateQuery : FetchCrawlStatusByDepthAggregateQuery, ISavedDatabaseQuery<List<FetchCrawlStatusByDepthAggregateQuery.CrawlStatusDepthItem>>
    {
        public FetchAllCrawlStatusByDepthAggregateQuery() : base(ReportUrlScope.All) { }
        public FetchAllCrawlStatusByDepthAggregateQuery(int templateNumber, int segmentId) : base(ReportUrlScope.All, templateNumber, segmentId) { }

        /// <summary>
        /// Forwards to the shared base Execute; the scope passed to the base constructor picks
        /// which URL types are counted.
        /// </summary>
        public List<CrawlStatusDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    public class FetchExternalCrawlStatusByDepthAggregateQuery : FetchCrawlStatusByDepthAggregateQuery, ISavedDatabaseQuery<List<FetchCrawlStatusByDepthAggregateQuery.CrawlStatusDepthItem>>
    {
        public FetchExternalCrawlStatusByDepthAggregateQuery() : base(ReportUrlScope.External) { }
        public FetchExternalCrawlStatusByDepthAggregateQuery(int templateNumber, int segmentId) : base(ReportUrlScope.External, templateNumber, segmentId) { }

        public List<CrawlStatusDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }
    
    public class FetchInternalCrawlStatusByDepthAggregateQuery : FetchCrawlStatusByDepthAggregateQuery, ISavedDatabaseQuery<List<FetchCrawlStatusByDepthAggregateQuery.CrawlStatusDepthItem>>
    {
        public FetchInternalCrawlStatusByDepthAggregateQuery() : base(ReportUrlScope.Internal) { }
        public FetchInternalCrawlStatusByDepthAggregateQuery(int templateNumber, int segmentId) : base(ReportUrlScope.Internal, templateNumber, segmentId) { }

        public List<CrawlStatusDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }
    
    public class FetchResourceCrawlStatusByDepthAggregateQuery : FetchCrawlStatusByDepthAggregateQuery, ISavedDatabaseQuery<List<FetchCrawlStatusByDepthAggregateQuery.CrawlStatusDepthItem>>
    {
        public FetchResourceCrawlStatusByDepthAggregateQuery(int templateNumber, int segmentId) : base(ReportUrlScope.Resource, templateNumber, segmentId) { }
        public FetchResourceCrawlStatusByDepthAggregateQuery() : base(ReportUrlScope.Resource) { }

        public List<CrawlStatusDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    /// <summary>
    /// Holds the scope, template and segment filters and turns grouped SQL rows into one
    /// fixed-length depth list for each of eight crawl statuses.
    /// </summary>
    public abstract class FetchCrawlStatusByDepthAggregateQuery
    {
        private readonly ReportUrlScope _reportUrlScope;
        /// <summary>
        /// Zero means no template filter, and the template filter is only applied for the Internal
        /// scope.
        /// </summary>
        private readonly int _templateNumber;
        /// <summary>
        /// Zero means no segment filter.
        /// </summary>
        private readonly int _segmentId;

        /// <summary>
        /// Chains to the scope-only constructor so the scope field is set before the filters.
        /// </summary>
        protected FetchCrawlStatusByDepthAggregateQuery(ReportUrlScope reportUrlScope, int templateNumber, int segmentId)
            :this(reportUrlScope)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        protected FetchCrawlStatusByDepthAggregateQuery(ReportUrlScope reportUrlScope)
        {
            _reportUrlScope = reportUrlScope;
        }


        public List<CrawlStatusDepthItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // NULL depths become 5000000 so unknown depths sort above every real depth, and depths
            // of 10 or more collapse to 10; grouping stays on raw Depth, so several rows can carry
            // CrawlDepth 10 with the same status.
            var sql = @"SELECT CASE WHEN Depth IS NULL THEN 5000000 WHEN Depth >= 10 THEN 10 ELSE Depth END as CrawlDepth, CrawlStatus, COUNT(0) as Urls
                        FROM UrlResource";
            
            // Scope maps to UrlType: External is 2, Internal is 0, Resource is 3 or 4, and any
            // other scope takes every type above -1.
            if (_reportUrlScope == ReportUrlScope.External)
                sql += " WHERE UrlType = 2";
            else if (_reportUrlScope == ReportUrlScope.Internal)
                sql += " WHERE UrlType = 0";
            else if (_reportUrlScope == ReportUrlScope.Resource)
                sql += " WHERE UrlType IN (3,4)";
            else
                sql += " WHERE UrlType > -1";

            if (_reportUrlScope == ReportUrlScope.Internal && _templateNumber != default)
                sql += "  AND TemplateNumber = @TemplateNumber ";

            var segmentParameter = string.Empty;
            if (_segmentId != default)
            {
                // The commas on both sides make the LIKE match a whole id in a comma-delimited
                // Segments value: segment 7 matches ",3,7," but not ",17,".
                segmentParameter = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            sql += " GROUP BY Depth, CrawlStatus";


            // Both parameters are always sent; the SQL only refers to those whose clause was
            // appended.
            var items = connection.Query<CrawlStatusDepth>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParameter }, transaction).AsList();

            var returnObject = new List<CrawlStatusDepthItem>();

            // With no rows the result is an empty list, not eight all-zero lists.
            if (!items.Any())
                return returnObject;
            
            // Get the maximum depth
            var depth = 0;
            foreach (var item in items)
            {
                if (item.CrawlDepth > depth)
                    depth = item.CrawlDepth;
            }
            
            // The largest index needed sets the list length: 11 holds unknown depths and 10 holds
            // depths of 10 or more. For rows at depths 0, 1 and 3 the lists get 4 slots; if any
            // row has a NULL depth they get 12.
            if (depth >= 5000000)
                depth = 11;
            else if (depth >= 10)
                depth = 10;
            
            // Set up status dictionary
            var itemDictionary = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            // Every status gets a list even when no row has it, so all eight appear in the output.
            itemDictionary.Add("Success", CreateList(depth + 1));
            itemDictionary.Add("Not Found", CreateList(depth + 1));
            itemDictionary.Add("Redirect", CreateList(depth + 1));
            itemDictionary.Add("Timeout", CreateList(depth + 1));
            itemDictionary.Add("Error", CreateList(depth + 1));
            itemDictionary.Add("Failed", CreateList(depth + 1));
            itemDictionary.Add("Disallowed", CreateList(depth + 1));
            itemDictionary.Add("Forbidden", CreateList(depth + 1));
            
            foreach (var item in items)
            {
                // The enum name is turned into a spaced label to match the dictionary keys; a
                // status whose label is not one of the eight keys is left out of the counts.
                var crawlStatusString = item.CrawlStatus.ToString().SplitCamelCase();
                
                if (itemDictionary.ContainsKey(crawlStatusString))
                {
                    var l = itemDictionary[crawlStatusString];
                    
                    // The += is needed because several raw depths can land in the same bucket; for
                    // example, rows at depths 12 and 15 both add to slot 10.
                    if (item.CrawlDepth >= 5000000)
                        l[11] += item.Urls;
                    
                    else if (item.CrawlDepth >= 10)
                        l[10] += item.Urls;
                    
                    else
                        l[item.CrawlDepth] += item.Urls;
                }
            }

            // Every status key produces one item, zero-filled where nothing was counted.
            foreach (var key in itemDictionary.Keys)
            {
                var res = new CrawlStatusDepthItem();
                res.CrawlStatus = key;
                res.Urls = itemDictionary[key];
                returnObject.Add(res);   
            }
            
            return returnObject;
        }

        /// <summary>
        /// Returns a list of the given count of zeros, so indices 0 to count minus one can be added
        /// to directly.
        /// </summary>
        private static List<int> CreateList(int depth)
        {
            var list = new List<int>();
            for (var i = 0; i < depth; i++)
            {
                list.Add(0);
            }
            
            return list;
        }

        /// <summary>
        /// One output row: a status label and its URL counts by depth bucket, where the index is
        /// the depth, slot 10 means 10 or more and slot 11 means unknown.
        /// </summary>
        public class CrawlStatusDepthItem
        {
            public string CrawlStatus { get; set; }
            public List<int> Urls { get; set; }
        }
        
        /// <summary>
        /// Dapper maps each grouped SQL row onto this class by the column aliases CrawlDepth,
        /// CrawlStatus and Urls.
        /// </summary>
        public class CrawlStatusDepth
        {
            public int CrawlDepth { get; set; }
            public int Urls { get; set; }
            public CrawlStatus CrawlStatus { get; set; }
        }
    }
}
