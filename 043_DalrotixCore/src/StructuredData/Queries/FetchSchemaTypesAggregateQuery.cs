/*
 * Builds one summary row per schema type and vocabulary format, covering either the whole crawl or
 * a single template. It first reads a baseline page count, then aggregates StructuredDataObject
 * rows per type and format. Two more queries read property errors: one grouped by error code and
 * one by error code and property name. These are keyed by tuples into dictionaries and merged into
 * each SchemaTypeCountItem. Each property gets its definition from SchemaRepository, and each
 * error is sorted into SchemaErrors, GoogleErrors or GoogleWarnings by its code.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.Analysers.StructuredData;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.StructuredData.Queries
{
    public sealed class FetchSchemaTypesAggregateQuery : ISavedDatabaseQuery<List<SchemaTypeCountItem>>
    {
        /// <summary>
        /// Zero means no template filter, and the parameterless constructor leaves it at zero.
        /// </summary>
        private readonly int _templateNumber;

        public FetchSchemaTypesAggregateQuery(int templateNumber, int segmentId)
        {
            this._templateNumber = templateNumber;
        }

        public FetchSchemaTypesAggregateQuery()
        {
        }

        public List<SchemaTypeCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var allUrlCount = 0;

            // The fragment ends in AND so it can be spliced in front of "SchemaType IS NOT NULL"
            // in every query below; the empty string leaves that condition standing alone.
            var whereClause = _templateNumber != 0 ? " TemplateNumber = @TemplateNumber AND " : "";
            // This one parameter object is passed to every query, even to those whose SQL has no
            // @TemplateNumber placeholder.
            var where = new
            {
                TemplateNumber = _templateNumber
            };

            if (_templateNumber != 0)
            {
                // With a template, the baseline is the Count stored on that template's
                // HtmlTemplate row rather than a count of pages.
                var sqlCount = $"SELECT Count FROM HtmlTemplate WHERE TemplateNumber = @TemplateNumber LIMIT 1";
                allUrlCount = connection.ExecuteScalar<int>(sqlCount, where);
            }
            else
            {
                // Without a template, the baseline counts UrlResource rows that match these three
                // column values.
                var sqlCount = "SELECT COUNT(0) FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1";
                allUrlCount = connection.ExecuteScalar<int>(sqlCount);
            }

            // Count is the number of objects, Urls the number of distinct pages and Ids the number
            // of distinct entity ids. Every null EntityId collapses into one 'No Id!' value, so
            // three id-less objects plus two with id "a" give Ids = 2. The ORDER BY sets the order
            // of the returned list, and NOT INDEXED makes SQLite scan the table instead of using
            // an index.
            var sql = @"SELECT
        SchemaType, Format, GoogleSearchFeature,
        SUM(SchemaValidationErrors) as SchemaValidationErrors,
        COUNT(0) as Count,
        COUNT(DISTINCT UrlHash) as Urls,
        COUNT(DISTINCT IFNULL(EntityId, 'No Id!')) as Ids
        FROM StructuredDataObject NOT INDEXED
        WHERE " + whereClause + @" SchemaType IS NOT NULL
        GROUP BY SchemaType, Format
        ORDER BY SchemaValidationErrors DESC, Count DESC";

            var schemaTypes = connection.Query<SchemaTypeCountItem>(sql, where, transaction).AsList();
            // No schema types means nothing to attach errors to, so the two error queries are
            // skipped.
            if (schemaTypes.Count == 0)
            {
                return schemaTypes;
            }

            // Only error codes 1 to 199 are read, counted per type, format and code, with the
            // distinct pages that carry each one.
            var errorsSql = @"SELECT
        SchemaType, Format, Error, COUNT(0) as 'Count', COUNT(DISTINCT UrlHash) as 'Urls'
        FROM StructuredDataProperty
        WHERE " + whereClause + @" SchemaType IS NOT NULL AND Error > 0 AND Error < 200
        GROUP BY SchemaType, Format, Error";

            var errors = connection.Query<StructuredDataErrorDtoWithKey>(errorsSql, where, transaction).AsList();

            // This uses the same filter as errorsSql, split further by property name, with the
            // most frequent names first.
            var fieldsSql = @"SELECT
        SchemaType, Format, Error as ErrorCode, Name, COUNT(0) as 'Count'
        FROM StructuredDataProperty
        WHERE " + whereClause + @" SchemaType IS NOT NULL AND Error > 0 AND Error < 200
        GROUP BY SchemaType, Format, Error, Name
        ORDER BY Count DESC";

            // GroupBy keeps the source order, so each list stays sorted by Count descending. The
            // int ErrorCode in the key matches the int cast used to build the lookup key below.
            var fieldDictionary = connection.Query<StructuredDataErrorFieldWithKey>(fieldsSql, where, transaction).AsList()
                .GroupBy(f => (f.SchemaType, f.Format, f.ErrorCode))
                .ToDictionary(g => g.Key, g => g.Select(f => new FetchStructuredDataErrorsCountsQuery.StructuredDataErrorField { Name = f.Name, Count = f.Count }).ToList());

            var schemaErrors = errors.GroupBy(e => (e.SchemaType, e.Format))
                .ToDictionary(g => g.Key, g => g.ToList());

            // Combine the counts with the errors, where applicable, and validate fields.
            foreach (var schemaType in schemaTypes)
            {
                // The result is the baseline minus the pages that carry this type; for example,
                // 120 pages with 45 carrying the type give 75.
                schemaType.UrlsWithout = allUrlCount - schemaType.Urls;
                
                // Types with no property errors keep the empty lists created by the
                // SchemaTypeCountItem constructor.
                if (!schemaErrors.TryGetValue((schemaType.SchemaType, schemaType.Format), out var errorList))
                {
                    continue;
                }

                foreach (var error in errorList)
                {
                    // The display text comes from DescriptionAttr on the ErrorType value, and the
                    // numeric code is kept alongside it for classification.
                    var structuredDataError = new FetchStructuredDataErrorsCountsQuery.StructuredDataError
                    {
                        Error = error.Error.DescriptionAttr(),
                        ErrorCode = (int)error.Error,
                        Count = error.Count,
                        PropertyError = true,
                        Urls = error.Urls,
                    };

                    var fieldKey = (schemaType.SchemaType, schemaType.Format, structuredDataError.ErrorCode);
                    // The fallback keeps AggregateErrors non-null when no per-property rows exist
                    // for this code.
                    var fields = fieldDictionary.TryGetValue(fieldKey, out var fieldList)
                        ? fieldList
                        : new List<FetchStructuredDataErrorsCountsQuery.StructuredDataErrorField>();

                    // These field objects are the lists held in fieldDictionary, so they are
                    // changed in place.
                    foreach (var aggregateError in fields)
                    {
                        // A name with no known definition gives null, which leaves ValidProperty
                        // false and the defaults below in place.
                        var schemaProperty = SchemaRepository.GetProperty(aggregateError.Name);

                        // Each field starts with empty lists and an empty Enumeration, so only the
                        // branch that matches the error type fills anything in.
                        aggregateError.RangeIncludes = new List<string>();
                        aggregateError.DomainIncludes = new List<string>();
                        aggregateError.Enumeration = string.Empty;

                        if (schemaProperty != null)
                        {
                            aggregateError.ValidProperty = true;

                            if (error.Error == ErrorType.InvalidRangeInclude
                                || error.Error == ErrorType.InvalidDataType
                                || error.Error == ErrorType.IncorrectEnumeration)
                            {
                                // Type names come from each URI's LocalPath with its leading slash
                                // removed; for example, "/Text" becomes "Text".
                                var includes = schemaProperty.RangeIncludes.Select(r => r.LocalPath.TrimStart('/')).ToList();

                                // Extra definitions for enums.
                                if (includes.Count == 1)
                                {
                                    // A single range type gets its values attached only when
                                    // PropertyEnumerationValues returns non-null for it.
                                    var include = includes.First();
                                    var values = SchemaRepository.PropertyEnumerationValues(include);
                                    if (values != null)
                                    {
                                        aggregateError.Enumeration = include;
                                        aggregateError.EnumerationValues = values;
                                    }
                                }

                                aggregateError.RangeIncludes = includes;
                            }
                            else if (error.Error == ErrorType.InvalidDomainInclude)
                            {
                                aggregateError.DomainIncludes = schemaProperty.DomainIncludes.Select(d => d.LocalPath.TrimStart('/')).ToList();
                            }
                            else if (error.Error == ErrorType.SupercededProperty)
                            {
                                aggregateError.SupercededBy = schemaProperty.SupercededBy.LocalPath.TrimStart('/');
                            }
                        }
                    }

                    structuredDataError.AggregateErrors = fields;

                    // Codes above 300 go to warnings, and codes 201 to 300 go to Google errors;
                    // for example, 250 lands in GoogleErrors. All other codes go to SchemaErrors.
                    if (structuredDataError.ErrorCode > 300)
                    {
                        schemaType.GoogleWarnings.Add(structuredDataError);
                    }
                    else if (structuredDataError.ErrorCode > 200)
                    {
                        schemaType.GoogleErrors.Add(structuredDataError);
                    }
                    else
                    {
                        schemaType.SchemaErrors.Add(structuredDataError);
                    }

                    // If it is a featured type, mark these as a Google error.
                    if (!string.IsNullOrEmpty(schemaType.GoogleSearchFeature) && structuredDataError.ErrorCode == 100)
                    {
                        // Code 100 has already gone to SchemaErrors above, so the same instance
                        // now appears in both lists.
                        schemaType.GoogleErrors.Add(structuredDataError);
                    }
                }
            }

            return schemaTypes;
        }

        /// <summary>
        /// This is the row shape for errorsSql; Dapper fills it by matching column names and
        /// aliases to property names.
        /// </summary>
        private sealed class StructuredDataErrorDtoWithKey
        {
            public string SchemaType { get; set; }

            public VocabularyFormat Format { get; set; }

            public ErrorType Error { get; set; }

            public int Count { get; set; }

            public int Urls { get; set; }
        }

        /// <summary>
        /// This is the row shape for fieldsSql; ErrorCode is filled through the "Error as
        /// ErrorCode" alias.
        /// </summary>
        private sealed class StructuredDataErrorFieldWithKey
        {
            public string SchemaType { get; set; }

            public VocabularyFormat Format { get; set; }

            public int ErrorCode { get; set; }

            public string Name { get; set; }

            public long Count { get; set; }
        }
    }
}
