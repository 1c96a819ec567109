/*
 * Base for parsed schema nodes, holding id, label and @type values.
 */
namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

public abstract class SchemaObject
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    public List<string>? Types { get; set; }
}
