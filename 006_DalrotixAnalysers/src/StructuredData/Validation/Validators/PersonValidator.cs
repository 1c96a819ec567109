// ReSharper disable InconsistentNaming
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class PersonValidator : GoogleStructuredDataValidator
{
    public PersonValidator() : base(TypeRules, nameof(Person), default, false)
    {
    }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new()
        {
            // Names come from the Person type, so renaming its members changes the property names
            // checked.
            Name = nameof(Person.name),
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = nameof(Person.sameAs),
            Constraint = ValidationConstraint.Recommended
        }
    ];
}
