// ReSharper disable InconsistentNaming
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

/// <summary>
/// Checks Person objects with a required name and a recommended sameAs. No validation hook is
/// overridden, so the base class handles these rules alone.
/// </summary>
public sealed class PersonValidator : GoogleStructuredDataValidator
{
    public PersonValidator() : base(TypeRules, "Person", default, false)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            Name = "name",
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = "sameAs",
            Constraint = ValidationConstraint.Recommended
        }
    ];
}
