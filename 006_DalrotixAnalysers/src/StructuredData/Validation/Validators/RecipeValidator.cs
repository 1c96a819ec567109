/*
 * Validates a Recipe feature: name and image are required, many other fields are recommended, and
 * callbacks go into nutrition and recipeInstructions. Instructions are walked recursively through
 * AddMissingNestedRules on the validator passed in. Sections get SectionRules, steps get
 * StepRules, and a step's direction or tip children get DirectionOrTipRules. The nutrition
 * callback ties calories to recipeYield across two objects, and ValidateObject adds an image check
 * when an image is present. The Nested map exposes the same rule arrays through NestedRules.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class RecipeValidator : GoogleStructuredDataValidator
{
    /// <summary>
    /// Caps how deep nested HowToSection lists are descended: sections at depths 0 through 8 get
    /// their rules, and deeper ones are never visited.
    /// </summary>
    private const int MaxSectionDepth = 8;

    public RecipeValidator()
        : base(TypeRules, "Recipe", isGoogleFeature: true)
    {
    }

    internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

    /// <summary>
    /// Only an object value is walked, so a text or other plain value for recipeInstructions gets
    /// no nested checks. The walk starts at depth 0.
    /// </summary>
    private static void ValidateInstructions(
        GoogleStructuredDataValidator validator,
        StructuredDataObject @object,
        StructuredDataProperty property)
    {
        if (property.Object != null)
        {
            ValidateInstruction(validator, property.Object, depth: 0);
        }
    }

    private static void ValidateInstruction(
        GoogleStructuredDataValidator validator,
        StructuredDataObject instruction,
        int depth)
    {
        // An object that is neither a HowToSection nor a HowToStep gets no rules from this method.
        if (IsOfType(instruction, "HowToSection"))
        {
            validator.AddMissingNestedRules(instruction, SectionRules);

            // Rules are added before the depth test, so a section at depth 8 is still checked for
            // name and itemListElement, but its children are not. For example, the top section is
            // at depth 0 and its child section at depth 1, which makes the ninth level the last
            // one checked.
            if (depth >= MaxSectionDepth)
            {
                return;
            }

            foreach (var property in instruction.Properties)
            {
                if (property.Object != null &&
                    property.Name.Equals("itemListElement", StringComparison.Ordinal))
                {
                    // Only itemListElement values that are objects are followed. Each child may be
                    // a section or a step and is handled by this same method one level deeper.
                    ValidateInstruction(validator, property.Object, depth + 1);
                }
            }
        }
        else if (IsOfType(instruction, "HowToStep"))
        {
            validator.AddMissingNestedRules(instruction, StepRules);

            foreach (var property in instruction.Properties)
            {
                // Children of a step are not recursed into. Only HowToDirection or HowToTip
                // children get the required text rule, and other child types are ignored.
                if (property.Object != null &&
                    property.Name.Equals("itemListElement", StringComparison.Ordinal) &&
                    (IsOfType(property.Object, "HowToDirection") ||
                     IsOfType(property.Object, "HowToTip")))
                {
                    validator.AddMissingNestedRules(property.Object, DirectionOrTipRules);
                }
            }
        }
    }

    /// <summary>
    /// Tests the primary SchemaType first and then each entry of SchemaTypesOrNull, so a
    /// multi-typed object that includes the wanted type still matches. Both comparisons are
    /// case-sensitive, and a null list yields false.
    /// </summary>
    private static bool IsOfType(StructuredDataObject @object, string schemaType)
    {
        if (string.Equals(@object.SchemaType, schemaType, StringComparison.Ordinal))
            return true;

        var types = @object.SchemaTypesOrNull;

        return types?.Contains(schemaType, StringComparer.Ordinal) == true;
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
            Name = "image",
            Constraint = ValidationConstraint.Required
        },
        new()
        {
            Name = "aggregateRating",
            Constraint = ValidationConstraint.Recommended,
            Thing = "AggregateRating"
        },
        new()
        {
            Name = "author",
            Constraint = ValidationConstraint.Recommended,
            Thing = "Person|Organization"
        },
        new()
        {
            Name = "cookTime",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "datePublished",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "description",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "keywords",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "nutrition",
            Constraint = ValidationConstraint.Recommended,
            Thing = "NutritionInformation",
            Validate = NutritionValidate
        },
        new()
        {
            Name = "prepTime",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "recipeCategory",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "recipeCuisine",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "recipeIngredient",
            Constraint = ValidationConstraint.Recommended
        },
        Recommended("recipeInstructions", validate: ValidateInstructions),
        new()
        {
            Name = "recipeYield",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "totalTime",
            Constraint = ValidationConstraint.Recommended
        },
        new()
        {
            Name = "video",
            Constraint = ValidationConstraint.Recommended,
            Thing = "VideoObject"
        }
    ];

    private static readonly ValidatorProperty[] StepRules =
    [
        Required("text|itemListElement"),
        Recommended("image"),
        Recommended("name"),
        Recommended("url"),
        Recommended("video")
    ];

    private static readonly ValidatorProperty[] SectionRules =
    [
        Required("itemListElement"),
        Required("name")
    ];

    private static readonly ValidatorProperty[] DirectionOrTipRules =
    [
        Required("text")
    ];

    private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested =
        new Dictionary<string, ValidatorProperty[]>
        {
            ["recipeInstructions"] = StepRules,
            ["recipeInstructions:HowToSection"] = SectionRules,
            ["recipeInstructions.itemListElement"] = DirectionOrTipRules
        };

    /// <summary>
    /// When nutrition is an object without calories, calories is recommended on the nutrition
    /// object and checking stops. When calories is present, recipeYield becomes required on the
    /// recipe itself, even though the rule list only recommends it. Both lookups ignore case.
    /// </summary>
    private static void NutritionValidate(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        if (property.Object == null)
            return;

        var nutritionCalories = property.Object.FindProperty("calories", StringComparison.OrdinalIgnoreCase);

        if (nutritionCalories == null)
        {
            validator.AddRecommendedOrRequiredProperty(property.Object, ValidationConstraint.Recommended, "calories");
            return;
        }

        var recipeYield = @object.FindProperty("recipeYield", StringComparison.OrdinalIgnoreCase);

        if (recipeYield == null)
        {
            validator.AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "recipeYield");
        }
    }

    /// <summary>
    /// The image check runs only when an image property is found, matched ignoring case. A recipe
    /// without an image is left to the required rule for image.
    /// </summary>
    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
    {
        var recipeImageProp = @object.HasProperty("image", StringComparison.OrdinalIgnoreCase);

        if (recipeImageProp)
            HasMultipleHighResolutionImages(@object);
    }
}
