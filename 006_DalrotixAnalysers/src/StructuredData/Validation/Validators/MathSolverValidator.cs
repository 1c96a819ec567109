/*
 * Validates MathSolver markup with potentialAction, url and usageInfo required. A callback checks
 * each potentialAction object against the action rules. When the object also carries the
 * LearningResource type, ValidateObject adds learningResourceType as required.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class MathSolverValidator : GoogleStructuredDataValidator
{
    public MathSolverValidator() : base(TypeRules, "MathSolver", true)
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("potentialAction", "SolveMathAction", ValidatePotentialAction),
        Required("url"),
        Required("usageInfo"),
        Recommended("assesses"),
        Recommended("inLanguage")
    ];

    private static readonly ValidatorProperty[] PotentialActionRules =
    [
        Required("mathExpression-input"),
        Required("target"),
        Recommended("eduQuestionType"),
    ];

    private static readonly ValidatorProperty[] LearningResourceRules =
    [
        Required("learningResourceType")
    ];

    /// <summary>
    /// The keys are of two kinds: "potentialAction" is a property name and "LearningResource" is a
    /// schema type name. Both are exposed through NestedRules.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            ["potentialAction"] = PotentialActionRules,
            ["LearningResource"] = LearningResourceRules
        };

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp,
        StructuredDataProperty? property)
    {
        // A null type list skips the check. A multi-typed object such as ["MathSolver",
        // "LearningResource"] must then carry learningResourceType.
        if (@object.SchemaTypesOrNull?.Contains("LearningResource") is true)
        {
            AddMissingNestedRules(@object, LearningResourceRules);
        }
    }

    private static void ValidatePotentialAction(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // Only an object-valued action is checked. A plain string value gets no nested rules.
        if (property.Object is not null)
        {
            validator.AddMissingNestedRules(property.Object, PotentialActionRules);
        }
    }
}
