/*
 * Lists outcomes for structured data: schema found, schema not found, or no HTML.
 */
namespace Dalrotix.Core.StructuredData
{
    public enum Status
    {
        SchemaFound,
        NoSchemaFound,
        NoHtml
    }
}
