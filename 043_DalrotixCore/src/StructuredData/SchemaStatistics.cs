/*
 * Holds integer counters for one set of structured data: entities, schema and Google types with
 * their unique counts, and schema and Google validation errors and warnings.
 */
using CsQuery;
using Newtonsoft.Json.Linq;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.StructuredData
{
    class SchemaStatistics
    {
        public int Entities { get; set; }
        public int SchemaTypes { get; set; }
        public int GoogleTypes { get; set; }
        public int UniqueSchemaTypes { get; set; }
        public int UniqueGoogleTypes { get; set; }
        public int SchemaValidationErrors { get; set; }
        public int GoogleValidationErrors { get; set; }
        public int GoogleValidationWarnings { get; set; }
    }      
}
