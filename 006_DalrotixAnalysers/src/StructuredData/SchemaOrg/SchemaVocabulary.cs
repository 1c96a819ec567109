namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

/// <summary>
/// The indexed form of the parsed schema dataset - the vocabulary
/// SchemaJsonReader keeps in a single volatile reference once built.
/// </summary>
internal sealed class SchemaVocabulary
{
    public Dictionary<string, SchemaClass> Classes { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Ignores case, so property names match regardless of casing. A duplicate label differing only
    /// in case makes Add throw.
    /// </summary>
    public Dictionary<string, SchemaProperty> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, SchemaEnumerationValue> Enumeration { get; } = new();

    public Dictionary<string, List<string>> PropertyEnumerationIncludes { get; } = new();

    public Dictionary<string, HashSet<string>> PropertyEnumerationSets { get; } = new();

    public Dictionary<string, List<SchemaProperty>> ClassProperties { get; } = new();

    public Dictionary<string, string[]> ClassSubTypes { get; } = new();

    // builds the entire vocabulary from the parsed schema.org objects
    public static SchemaVocabulary Build(IEnumerable<SchemaObject> schemaObjects)
    {
        var vocabulary = new SchemaVocabulary();
        foreach (var schemaObject in schemaObjects) {
            vocabulary.Add(schemaObject);
        }
        // the subTypes build reads the complete class/property sets,
        // so it runs only once they are whole.
        vocabulary.BuildSubTypes();
        vocabulary.BuildPropertyRanges();
        return vocabulary;
    }

    private void Add(SchemaObject schemaObject)
    {
        if (schemaObject is SchemaClass schemaClass) {
            // Labels must be unique among classes, because a duplicate makes Add throw and fails
            // the whole build.
            Classes.Add(schemaObject.Label!, schemaClass);
            return;
        }

        if (schemaObject is SchemaProperty schemaProperty) {
            foreach (var domain in schemaProperty.DomainIncludes) {
                var domainLabel = domain.LocalPath.TrimStart('/');
                if (ClassProperties.TryGetValue(domainLabel, out var properties)) {
                    properties.Add(schemaProperty);
                }
                else {
                    ClassProperties.Add(domainLabel, [schemaProperty]);
                }
            }
            Properties.Add(schemaObject.Label!, schemaProperty);
            return;
        }

        if (schemaObject is SchemaEnumerationValue enumerationValue) {
            Enumeration.Add(schemaObject.Label!, enumerationValue);

            // all of the values come back as "schema:Thing",
            // but each object has a single @type validated on deserialisation
            var typeName = schemaObject.Types![0].Replace("schema:", string.Empty);
            if (PropertyEnumerationIncludes.TryGetValue(typeName, out var values)) {
                values.Add(schemaObject.Label!);
                PropertyEnumerationSets[typeName].Add(schemaObject.Label!);
            }
            else {
                PropertyEnumerationIncludes.Add(typeName, [schemaObject.Label!]);
                // The set mirrors the list but ignores case, and backs IsValidEnumeration lookups.
                PropertyEnumerationSets.Add(typeName, new HashSet<string>([schemaObject.Label!], StringComparer.OrdinalIgnoreCase));
            }
        }
    }

    private void BuildSubTypes()
    {
        foreach (var (label, schemaClass) in Classes) {
            // The result is stored under the class's own label, with that label as its first
            // element.
            var subTypes = SuperTypesNearestFirst(label);
            ClassSubTypes.Add(label, subTypes);
            // subject itself first, then its ancestors nearest first
            schemaClass.SetDerivedFields(subTypes);
        }
    }

    // returns every ancestor of the class via rdfs:subClassOf, with the class itself first and then the nearest ancestors. Schema.org identifies a class's parent by appending its label to "https://schema.org/",
    // so a subClassOf Uri's path fragment is the parent's label.
    private string[] SuperTypesNearestFirst(string label)
    {
        var collectedTypes = new List<string>(){ label };
        var children = new Dictionary<string, List<string>>();
        var outstandingChildren = new Dictionary<string, int>();

        // graph of parents, also noting when we see them
        for (int i = 0; i < collectedTypes.Count; i++) {
            var childTypes = new List<string>();
            foreach (var subClassOf in Classes[collectedTypes[i]].SubClassOfIds) {
                if (!SchemaJsonReader.IsSchemaOrgTerm(subClassOf.OriginalString)) {
                    continue;
                }
                var supertype = subClassOf.AbsolutePath.Replace("/", string.Empty);
                // Skips self-references, duplicate parents of the same class, and parents not in
                // the vocabulary, so every traversed key exists in Classes.
                if (supertype == label || childTypes.Contains(supertype) || !Classes.ContainsKey(supertype)) {
                    continue;
                }
                childTypes.Add(supertype);
                // Counts how many collected classes name this parent. It is released in the next
                // pass only once all of them are placed.
                outstandingChildren[supertype] = outstandingChildren.GetValueOrDefault(supertype) + 1;
                if(!collectedTypes.Contains(supertype)) {
                    collectedTypes.Add(supertype);
                }
            }
            children[collectedTypes[i]] = childTypes;
        }

        // topological traversal, appending in nearest-first order 
        var sortedTypes = new List<string>(collectedTypes.Count) { label };
        // Appends a parent after all of its collected children. For example, Thing lands after
        // both of its children that were reached.
        for (int i = 0; i < sortedTypes.Count; i++) {
            foreach (var type in children[sortedTypes[i]]) {
                outstandingChildren[type]--;
                if (outstandingChildren[type] == 0) {
                    sortedTypes.Add(type);
                }
            }
        }

        // anything left over was not reached by the ordering above
        foreach (var supertype in collectedTypes) {
            if (!sortedTypes.Contains(supertype)) {
                sortedTypes.Add(supertype);
            }
        }

        return sortedTypes.ToArray();
    }

    // derived name/class fields on a property's domain + range are built once here
    private void BuildPropertyRanges()
    {
        // Runs after every class is added, so range lookups can resolve against the complete
        // Classes set.
        foreach (var property in Properties.Values) {
            property.SetDerivedFields(Classes);
        }
    }
}
