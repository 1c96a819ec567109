/*
 * Exposes read-only lookups over the vocabulary built by SchemaJsonReader. The static constructor
 * runs the build before the first member is used, and HasSchema records whether it succeeded.
 * Lookups return null, empty or false when nothing was built.
 */
namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

public static class SchemaRepository
{
    /// <summary>
    /// Set once by the type initialiser, which loads the schema vocabulary before the first lookup.
    /// </summary>
    public static readonly bool HasSchema;

    static SchemaRepository() => HasSchema = InitSchemaObjects();

    private static bool InitSchemaObjects() => SchemaJsonReader.BuildSchema(Serilog.Log.Logger);

    public static SchemaClass? GetClass(string name)
    {
        return SchemaJsonReader.Classes.TryGetValue(name, out var item)
            ? item
            : null;
    }

    public static IEnumerable<SchemaProperty> GetProperties(string type)
    {
        return SchemaJsonReader.Properties.Values
            .Where(p => p.DomainIncludes.Exists(u => u.LocalPath.Equals('/' + type, StringComparison.Ordinal)));
    }

    public static SchemaProperty? GetProperty(string name)
    {
        return SchemaJsonReader.Properties.TryGetValue(name, out var item)
            ? item
            : null;
    }

    /// <summary>
    /// Case-insensitive like GetProperty, since the Properties dictionary uses an OrdinalIgnoreCase
    /// comparer.
    /// </summary>
    public static SchemaProperty? GetLowercaseProperty(string name)
    {
        return SchemaJsonReader.Properties.TryGetValue(name, out var item)
            ? item
            : null;
    }

    public static SchemaEnumerationValue? GetEnumeration(string name)
    {
        SchemaJsonReader.Enumeration.TryGetValue(name, out var item);
        return item;
    }

    private static readonly List<string> NoEnumerationValues = [];

    /// <summary>
    /// Returns a shared empty list when the enumeration is unknown or has no values, so callers
    /// must not modify the result.
    /// </summary>
    public static List<string> PropertyEnumerationValues(string name)
    {
        SchemaJsonReader.PropertyEnumerationIncludes.TryGetValue(name, out var values);
        return values is { Count: > 0 }
            ? values
            : NoEnumerationValues;
    }

    /// <summary>
    /// Value matching ignores case, because each value set is built with OrdinalIgnoreCase; the
    /// enumeration name lookup does not.
    /// </summary>
    public static bool IsValidEnumeration(string name, string value)
    {
        return SchemaJsonReader.PropertyEnumerationSets.TryGetValue(name, out var values)
            && values.Contains(value);
    }

    public static bool IsEnumeration(string name)
    {
        return SchemaJsonReader.PropertyEnumerationIncludes.ContainsKey(name);
    }

    /// <summary>
    /// The array holds the class's own label followed by its ancestors, nearest first. Unlabelled
    /// or unknown classes give an empty array.
    /// </summary>
    public static string[] GetSubTypes(SchemaClass @class)
    {
        return !string.IsNullOrEmpty(@class.Label) && SchemaJsonReader.ClassSubTypes.TryGetValue(@class.Label, out var subTypes) 
            ? subTypes 
            : [];
    }
}
