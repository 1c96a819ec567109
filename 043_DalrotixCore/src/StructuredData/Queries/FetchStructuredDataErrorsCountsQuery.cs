/*
 * Counts property-level structured data errors, for the whole crawl or for one template, with one
 * StructuredDataError per error code, most frequent first. A single query groups
 * StructuredDataProperty by Error, counting rows and distinct pages. The nested classes are also
 * the shapes that FetchSchemaTypesAggregateQuery fills for its error lists and per-property
 * breakdowns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.StructuredData.Queries
{
    public sealed class FetchStructuredDataErrorsCountsQuery : ISavedDatabaseQuery<IList<FetchStructuredDataErrorsCountsQuery.StructuredDataError>>
    {
        /// <summary>
        /// Zero means every template is counted.
        /// </summary>
        private readonly int _templateNumber;

        public FetchStructuredDataErrorsCountsQuery(int templateNumber, int segmentId)
        {
            this._templateNumber = templateNumber;
        }

        public FetchStructuredDataErrorsCountsQuery()
        {

        }

        public IList<StructuredDataError> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var errors = new List<StructuredDataError>();

            var sql = "SELECT Error, COUNT(0) as 'Count', COUNT(DISTINCT Urlhash) as 'Urls' FROM StructuredDataProperty WHERE ";

            if (_templateNumber != 0)
            {
                sql += " TemplateNumber = @TemplateNumber AND ";
            }

            // This reads codes 1 to 299, a wider range than the aggregate query's 1 to 199.
            sql += " Error > 0 AND Error < 300 ";
            
            sql += " GROUP BY Error";

            // The parameter object is passed even when the SQL has no TemplateNumber condition.
            foreach (var result in connection.Query<StructuredDataErrorDto>(sql, new { TemplateNumber = _templateNumber }))
            {
                var structuredDataError = new StructuredDataError();
                structuredDataError.Error = result.Error.DescriptionAttr();
                structuredDataError.ErrorCode = (int)result.Error;
                structuredDataError.Count = result.Count;
                structuredDataError.PropertyError = true;
                // AggregateErrors is never set here and stays null in these results.
                structuredDataError.Urls = result.Urls;

                errors.Add(structuredDataError);
            }

            // OrderByDescending is stable, so codes with equal counts keep the order the database
            // returned them in.
            return errors.OrderByDescending(e => e.Count).ToList();
        }

        /// <summary>
        /// TemplateNumber is not in the SELECT list, so it keeps its default of zero after mapping.
        /// </summary>
        public sealed class StructuredDataErrorDto
        {
            public ErrorType Error { get; set; }

            public int Count { get; set; }

            public int Urls { get; set; }

            public int TemplateNumber { get; set; }
        }

        public sealed class StructuredDataError
        {
            public string Error { get; set; }

            public int ErrorCode { get; set; }

            public int Count { get; set; }

            public bool PropertyError { get; set; }

            public int Urls { get; set; }

            public IEnumerable<StructuredDataErrorField> AggregateErrors { get; set; }
        }

        /// <summary>
        /// RangeIncludes, DomainIncludes, Enumeration, EnumerationValues and SupercededBy are
        /// filled from schema definitions by the aggregate query.
        /// </summary>
        public sealed class StructuredDataErrorField
        {
            public string Name { get; set; }

            public string SchemaType { get; set; }

            public string Error { get; set; }

            public int ErrorCode { get; set; }

            public long Count { get; set; }

            public bool ValidProperty { get; set; }

            public string Enumeration { get; set; }

            public string SupercededBy { get; set; }

            public List<string> EnumerationValues { get; set; }

            public List<string> RangeIncludes { get; set; }

            public List<string> DomainIncludes { get; set; }
        }
    }
}
