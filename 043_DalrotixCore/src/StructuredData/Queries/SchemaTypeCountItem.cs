/*
 * Holds the result row of FetchSchemaTypesAggregateQuery. Dapper fills the count columns by name,
 * and that query then sets UrlsWithout and adds to the three error lists.
 */
using System.Collections.Generic;
using Dalrotix.Analysers.StructuredData;

namespace Dalrotix.Core.StructuredData.Queries
{
    public sealed class SchemaTypeCountItem
    {
        public string GoogleSearchFeature { get; set; }
        /// <summary>
        /// The URL is computed on every read; only null skips the builder, so an empty feature
        /// string is still passed to it.
        /// </summary>
        public string GoogleDocumentationUrl => this.GoogleSearchFeature == null ? null : StructuredDataTabBuilder.GoogleDocumentationUrl(this.GoogleSearchFeature);

        public string SchemaType { get; set; }

        public List<string> SchemaTypes { get; set; }

        public VocabularyFormat Format { get; set; }

        public int Count { get; set; }

        public int Ids { get; set; }

        public int Urls { get; set; }

        public int UrlsWithout { get; set; }

        public int SchemaValidationErrors { get; set; }

        public int GoogleValidationErrors { get; set; }
        public int GoogleValidationWarnings { get; set; }

        public List<FetchStructuredDataErrorsCountsQuery.StructuredDataError> SchemaErrors { get; set; }
        public List<FetchStructuredDataErrorsCountsQuery.StructuredDataError> GoogleErrors { get; set; }
        public List<FetchStructuredDataErrorsCountsQuery.StructuredDataError> GoogleWarnings { get; set; }



        /// <summary>
        /// Starting with empty lists lets the aggregate query call Add without null checks, and
        /// leaves types without errors with empty lists rather than null.
        /// </summary>
        public SchemaTypeCountItem()
        {
            this.SchemaErrors = new();
            this.GoogleErrors = new();
            this.GoogleWarnings = new();
        }
    }
}
