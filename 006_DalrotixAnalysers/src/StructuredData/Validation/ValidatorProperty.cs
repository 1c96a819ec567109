namespace Dalrotix.Analysers.StructuredData.Validation;

public sealed record ValidatorProperty
{
    private readonly string _name;

    public bool Amp { get; init; }

    /// <summary>
    /// The property name. A vertical bar denotes that either of its sides can
    /// be present (like with author|creator).
    /// </summary>
    public string Name
    {
        get => _name;
        init
        {
            _name = value;
            // "author|creator" gives alternatives author and creator; "a|" keeps only "a". A null
            // name throws here.
            Alternatives = value.Contains('|') ? value.Split('|', StringSplitOptions.RemoveEmptyEntries) : [value];
            // Falls back to the raw name only when every part was empty, e.g. "|".
            PrincipalName = Alternatives.Length > 0 ? Alternatives[0] : value;
        }
    }

    /// <summary>
    /// Set only via the <see cref="Name"/> init above; private so a
    /// with-expression can't rebind it out of sync with Name.
    /// </summary>
    public string[] Alternatives { get; private init; } = [];

    public string PrincipalName { get; private init; }

    public ValidationConstraint Constraint { get; init; }

    /// <summary>
    /// Implies that the object value ought to be an entity rather than text
    /// </summary>
    public string Thing { get; init; }

    /// <summary>
    /// Custom validation run against the property.
    /// </summary>
    public Action<GoogleStructuredDataValidator, StructuredDataObject, StructuredDataProperty> Validate { get; init; }
}
