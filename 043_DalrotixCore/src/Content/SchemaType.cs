/*
 * Structured-data syntaxes, with None as the zero default.
 */
namespace Dalrotix.Core.Content
{
    public enum SchemaType
    {
        None,
        Microdata,
        RDFa,
        Json
    }
}
