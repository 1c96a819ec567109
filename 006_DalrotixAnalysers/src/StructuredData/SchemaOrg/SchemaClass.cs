namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

/// <summary>
/// A schema rdfs:Class node, with the Uris of the classes it is a subclass of.
/// </summary>
public sealed class SchemaClass : SchemaObject
{
    /// <summary>
    /// The schema.org data types (schema:DataType and its members); a class that is or derives
    /// from one of these holds a plain value, not a nested object.
    /// </summary>
    private static readonly HashSet<string> DataTypes = new(StringComparer.Ordinal)
    {
        "DataType", "Boolean", "Date", "DateTime", "Number", "Text", "Time"
    };

    public List<Uri> SubClassOfIds { get; } = [];

    // derived fields, built once by SchemaVocabulary.Build.
    // empty defaults until they are set.
    public IReadOnlyList<string> SharedSubTypes { get; private set; } = [];

    public bool IsPrimitive { get; private set; }

    /// <summary>
    /// Takes the class's own label followed by its ancestors, nearest first.
    /// </summary>
    internal void SetDerivedFields(string[] subTypes)
    {
        SharedSubTypes = subTypes;
        IsPrimitive = Types?.Contains("schema:DataType") == true || subTypes.Any(DataTypes.Contains);
    }
}
