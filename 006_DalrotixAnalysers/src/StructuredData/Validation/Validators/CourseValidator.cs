/*
 * Validates Course as a Google feature: name and description are required and provider is
 * recommended. The provider callback flags an inline provider object whose type list lacks
 * Organization.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

/// <summary>
/// Course validator, reported as a Google feature.
/// </summary>
public sealed class CourseValidator : GoogleStructuredDataValidator
{
    public CourseValidator() : base(TypeRules, "Course", isGoogleFeature: true) { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        new ValidatorProperty { Name = "name", Constraint = ValidationConstraint.Required },
        new ValidatorProperty { Name = "description", Constraint = ValidationConstraint.Required },
        new ValidatorProperty { Name = "provider", Constraint = ValidationConstraint.Recommended, Validate = ValidateProvider }
    ];

    private static void ValidateProvider(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        // A plain-text provider has no object and is not checked.
        if (property.Object == null) return;

        var isOrganization = property.Object.TypeSubTypesOrNull?.Contains("Organization", StringComparer.Ordinal);

        // Null means the object has no type list, which counts as not an Organization.
        if (isOrganization == null || !isOrganization.Value)
        {
            property.Error = ErrorType.CourseProviderIsNotAnOrganization;
        }
    }
}
