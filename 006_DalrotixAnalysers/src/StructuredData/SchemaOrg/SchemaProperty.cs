/*
 * Holds a parsed schema.org property with its supersession, domain and range URIs, plus lookup
 * fields derived from those URIs once all classes are known.
 */
namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

public sealed class SchemaProperty: SchemaObject
{
    public bool IsSuperceded { get; set; }
    public Uri? SupercededBy { get; set; }
    public List<Uri> DomainIncludes { get; } = [];
    public List<Uri> RangeIncludes { get; } = [];

    // derived names/classes, built once by SchemaVocabulary.Build.
    // empty defaults until they are set.
    internal string[] DomainIncludeNames { get; private set; } = [];
    internal SchemaClass?[] RangeClasses { get; private set; } = [];
    internal bool CanBeText { get; private set; }

    internal void SetDerivedFields(Dictionary<string, SchemaClass> classes)
    {
        var domain = new string[DomainIncludes.Count];
        for (var i = 0; i < domain.Length; i++)
        {
            domain[i] = DomainIncludes[i].AbsolutePath.Replace("/", string.Empty);
        }

        var ranges = new SchemaClass?[RangeIncludes.Count];
        var canBeText = false;
        for (var i = 0; i < ranges.Length; i++)
        {
            var path = RangeIncludes[i].AbsolutePath.Replace("/", string.Empty);
            ranges[i] = classes.GetValueOrDefault(path);
            canBeText |= path.Equals("Text", StringComparison.OrdinalIgnoreCase);
        }

        DomainIncludeNames = domain;
        RangeClasses = ranges;
        CanBeText = canBeText;
    }
}
