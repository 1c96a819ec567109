/*
 * Counts URLs by HTTP status code for a chosen URL scope, optionally narrowed by template and
 * segment. Four concrete queries each fix a ReportUrlScope and forward Execute to the abstract
 * base, which builds the SQL and maps one name-and-count item per distinct status code.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.WebsiteAuditor.Crawl.Queries
{
    public class HttpStatusAggregateAllQuery : HttpStatusAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public HttpStatusAggregateAllQuery() : base(ReportUrlScope.All) { }
        public HttpStatusAggregateAllQuery(int templateNumber, int segmentId) : base(ReportUrlScope.All, templateNumber, segmentId) { }

        /// <summary>
        /// Forwards to the shared base Execute with the scope fixed by the constructor.
        /// </summary>
        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    public class HttpStatusAggregateExternalQuery : HttpStatusAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public HttpStatusAggregateExternalQuery() : base(ReportUrlScope.External) { }
        public HttpStatusAggregateExternalQuery(int templateNumber, int segmentId) : base(ReportUrlScope.External, templateNumber, segmentId) { }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }
    
    public class HttpStatusAggregateInternalQuery : HttpStatusAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public HttpStatusAggregateInternalQuery() : base(ReportUrlScope.Internal) { }
        public HttpStatusAggregateInternalQuery(int templateNumber, int segmentId) : base(ReportUrlScope.Internal, templateNumber, segmentId) { }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }
    
    public class HttpStatusAggregateResourceQuery : HttpStatusAggregateQuery, ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        public HttpStatusAggregateResourceQuery() : base(ReportUrlScope.Resource) { }
        public HttpStatusAggregateResourceQuery(int templateNumber, int segmentId) : base(ReportUrlScope.Resource, templateNumber, segmentId) { }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            return base.Execute(connection, transaction);
        }
    }

    /// <summary>
    /// Stores the scope and optional filters; zero in either filter means it is not applied.
    /// </summary>
    public abstract class HttpStatusAggregateQuery
    {
        private readonly ReportUrlScope _reportUrlScope;
        private readonly int _templateNumber;
        private readonly int _segmentId;

        protected HttpStatusAggregateQuery(ReportUrlScope reportUrlScope)
        {
            _reportUrlScope = reportUrlScope;
        }
        
        /// <summary>
        /// Chains to the scope-only constructor, then stores the two filters.
        /// </summary>
        protected HttpStatusAggregateQuery(ReportUrlScope reportUrlScope, int templateNumber, int segmentId) 
            : this(reportUrlScope)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // The WHERE clause is built piece by piece: each scope fragment ends in AND, so the
            // status range line must follow it to complete the condition.
            var sql = @"SELECT HttpStatus as Name, COUNT(0) as Count
                        FROM UrlResource
                        WHERE ";
            
            // Same scope-to-UrlType mapping as the other crawl aggregate queries: External 2,
            // Internal 0, Resource 3 or 4, otherwise any type above -1.
            if (_reportUrlScope == ReportUrlScope.External)
                sql += " UrlType = 2 AND ";
            else if (_reportUrlScope == ReportUrlScope.Internal)
                sql += " UrlType = 0 AND ";
            else if (_reportUrlScope == ReportUrlScope.Resource)
                sql += " UrlType IN (3,4) AND ";
            else
                sql += " UrlType > -1 AND ";

            // BETWEEN is inclusive, so codes 100 and 600 are counted; rows with a status outside
            // that range, or with no status, are excluded.
            sql += " HttpStatus BETWEEN 100 AND 600 ";
            
            // The template filter is honoured only for the Internal scope.
            if (_reportUrlScope == ReportUrlScope.Internal && _templateNumber != default)
                sql += "  AND TemplateNumber = @TemplateNumber ";

            var segmentParameter = string.Empty;
            if (_segmentId != default)
            {
                // Wrapping the id in commas matches it as a whole entry in the comma-delimited
                // Segments column.
                segmentParameter = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // One row per distinct status code, with the code returned as Name.
            sql += " GROUP BY HttpStatus";

            return connection.Query<PropertyCountItem>(sql, new { TemplateNumber = _templateNumber, SegmentId = segmentParameter }, transaction).AsList();
        }
    }
}
