/*
 * Counts URLs by protocol for a chosen URL scope, optionally narrowed by template and segment.
 * Four concrete queries each fix a ReportUrlScope and forward Execute to the abstract base, which
 * builds the SQL and maps rows into its own nested ProtocolCountItem. Rows with a null or empty
 * protocol are left out before any other filter.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries
{
    public class ProtocolAggregateAllQuery : ProtocolAggregateQuery, ISavedDatabaseQuery<List<ProtocolAggregateQuery.ProtocolCountItem>>
    {
        public ProtocolAggregateAllQuery() : base(ReportUrlScope.All) { }
        public ProtocolAggregateAllQuery(int templateNumber, int segmentId) : base(ReportUrlScope.All, templateNumber, segmentId) { }

        /// <summary>
        /// Forwards to the shared base Execute with the scope fixed by the constructor.
        /// </summary>
        public List<ProtocolCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    public class ProtocolAggregateExternalQuery : ProtocolAggregateQuery, ISavedDatabaseQuery<List<ProtocolAggregateQuery.ProtocolCountItem>>
    {
        public ProtocolAggregateExternalQuery() : base(ReportUrlScope.External) { }
        public ProtocolAggregateExternalQuery(int templateNumber, int segmentId) : base(ReportUrlScope.External, templateNumber, segmentId) { }

        public List<ProtocolCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }
    
    public class ProtocolAggregateInternalQuery : ProtocolAggregateQuery, ISavedDatabaseQuery<List<ProtocolAggregateQuery.ProtocolCountItem>>
    {
        public ProtocolAggregateInternalQuery() : base(ReportUrlScope.Internal) { }
        public ProtocolAggregateInternalQuery(int templateNumber, int segmentId) : base(ReportUrlScope.Internal, templateNumber, segmentId) { }

        public List<ProtocolCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }
    
    public class ProtocolAggregateResourceQuery : ProtocolAggregateQuery, ISavedDatabaseQuery<List<ProtocolAggregateQuery.ProtocolCountItem>>
    {
        public ProtocolAggregateResourceQuery() : base(ReportUrlScope.Resource) { }
        public ProtocolAggregateResourceQuery(int templateNumber, int segmentId) : base(ReportUrlScope.Resource, templateNumber, segmentId) { }

        public List<ProtocolCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    /// <summary>
    /// Holds the scope and optional filters; zero in either filter means the clause is not added.
    /// </summary>
    public abstract class ProtocolAggregateQuery
    {
        private readonly ReportUrlScope _reportUrlScope;
        private readonly int _templateNumber;
        private readonly int _segmentId;

        /// <summary>
        /// Chains to the scope-only constructor, then stores the filters.
        /// </summary>
        protected ProtocolAggregateQuery(ReportUrlScope reportUrlScope, int templateNumber, int segmentId)
            :this(reportUrlScope)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        protected ProtocolAggregateQuery(ReportUrlScope reportUrlScope)
        {
            _reportUrlScope = reportUrlScope;
        }


        public List<ProtocolCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The base WHERE already has a condition, so every later fragment starts with AND.
            var sql = @"SELECT UPPER(Protocol) as Name, COUNT(0) as Count
                        FROM UrlResource
                        WHERE Protocol IS NOT NULL AND Protocol <> ''";
            
            // External maps to UrlType 2, Internal to 0, Resource to 3 or 4, and any other scope
            // to every type above -1.
            if (_reportUrlScope == ReportUrlScope.External)
                sql += " AND UrlType = 2 ";
            else if (_reportUrlScope == ReportUrlScope.Internal)
                sql += " AND UrlType = 0 ";
            else if (_reportUrlScope == ReportUrlScope.Resource)
                sql += " AND UrlType IN (3,4) ";
            else
                sql += " AND UrlType > -1 ";
            
            // The template filter is used only with the Internal scope.
            if (_reportUrlScope == ReportUrlScope.Internal && _templateNumber != default)
                sql += "  AND TemplateNumber = @TemplateNumber ";

            var segmentParameter = string.Empty;
            if (_segmentId != default)
            {
                // The comma-wrapped pattern matches the id as a whole entry in the comma-delimited
                // Segments value, so 7 does not match ",17,".
                segmentParameter = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Grouping is on the raw Protocol while Name is uppercased, so "http" and "HTTP" come
            // back as two separate rows, both named "HTTP".
            sql += " GROUP BY Protocol";

            return connection.Query<ProtocolCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParameter }, transaction).AsList();
        }

        /// <summary>
        /// Receives Name and Count from the query's column aliases.
        /// </summary>
        public class ProtocolCountItem
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }
    }
}
