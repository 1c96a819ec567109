/*
 * Declares a SchemaObject subclass with no members beyond those it inherits.
 */
namespace Dalrotix.Analysers.StructuredData.SchemaOrg
{
    public class SchemaEnumerationValue : SchemaObject
    {
    }
}
