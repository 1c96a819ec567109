/*
 * Validates DiscussionForumPosting as a Google feature and walks its comment thread. The posting's
 * author gets name and url rules. Through the comment callback, each comment gets the comment
 * rules, its author a url recommendation and its interaction counters their rules, down to a fixed
 * depth. Every interactionStatistic checked also has its interactionType compared with a fixed set
 * of action types. Derived classes can pass their own table through the protected constructor, and
 * SocialMediaPostingRules offers the posting rules without headline.
 */
using System.Collections.Frozen;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class DiscussionForumPostingValidator : GoogleStructuredDataValidator
{
    public DiscussionForumPostingValidator() : this(TypeRules, "DiscussionForumPosting") { }

    /// <summary>
    /// Lets a derived class supply its own rule table while keeping the same other base arguments
    /// as DiscussionForumPosting.
    /// </summary>
    protected DiscussionForumPostingValidator(ValidatorProperty[] typeRules, string name) : base(typeRules, name, "Discussion Forum", true) { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Required("author", "Person|Organization", ValidateAuthor),
        Required("datePublished"),
        Required("text|image|video"),
        Recommended("comment", validate: ValidateComment),
        Recommended("commentCount"),
        Recommended("creativeWorkStatus"),
        Recommended("dateModified"),
        Recommended("digitalSourceType"),
        Recommended("headline"),
        Recommended("interactionStatistic", validate: ValidateInteractionStatistic),
        Recommended("isPartOf"),
        Recommended("sharedContent"),
        Recommended("url")
    ];

    private static readonly ValidatorProperty[] PostAuthorRules =
    [
        Required("name"),
        Recommended("url")
    ];

    private static readonly ValidatorProperty[] CommentRules =
    [
        Required("author", "Person|Organization"),
        Required("datePublished"),
        Required("text|image|video"),
        Recommended("comment"),
        Recommended("commentCount"),
        Recommended("creativeWorkStatus"),
        Recommended("dateModified"),
        Recommended("digitalSourceType"),
        Recommended("interactionStatistic"),
        Recommended("sharedContent"),
        Recommended("url")
    ];

    /// <summary>
    /// Comment authors only get url recommended; unlike the posting's author, they are not asked
    /// for a name.
    /// </summary>
    private static readonly ValidatorProperty[] CommentAuthorRules =
    [
        Recommended("url")
    ];

    private static readonly ValidatorProperty[] InteractionCounterRules =
    [
        Required("interactionType"),
        Required("userInteractionCount")
    ];

    /// <summary>
    /// Membership is case-sensitive and is tested against the normalised type name.
    /// </summary>
    private static readonly FrozenSet<string> SupportedInteractionTypes = new[]
    {
        "LikeAction",
        "DislikeAction",
        "ViewAction",
        "CommentAction",
        "ReplyAction",
        "ShareAction"
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Static initialisers run in textual order, so both tables must be declared above this
    /// dictionary or its values would be null.
    /// </summary>
    private static readonly Dictionary<string, ValidatorProperty[]> Nested = new()
    {
        ["comment"] = CommentRules,
        ["interactionStatistic"] = InteractionCounterRules
    };

    internal override IReadOnlyDictionary<string, ValidatorProperty[]>? NestedRules => Nested;

    /// <summary>
    /// Built from TypeRules during type initialisation, so it must stay below TypeRules. Moving it
    /// up would pass null to Array.FindAll, which throws.
    /// </summary>
    private protected static readonly ValidatorProperty[] SocialMediaPostingRules =
        Array.FindAll(TypeRules, delegate (ValidatorProperty rule) { return !rule.Name.Equals("headline", StringComparison.Ordinal); });

    private static void ValidateAuthor(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
    {
        if (property.Object is not null)
        {
            validator.AddMissingNestedRules(property.Object, PostAuthorRules);
        }
    }

    private static void ValidateInteractionStatistic(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty? property)
    {
        // Ignores property and scans every interactionStatistic on the posting itself.
        ReportInteractionCounters(validator, @object);
    }

    private static void ValidateComment(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty? property)
    {
        // Starts the walk at depth 0 from the posting, not from the single property passed in.
        ReportComments(validator, @object, 0);
    }

    private const int MaxCommentDepth = 10;

    private static void ReportComments(GoogleStructuredDataValidator validator, StructuredDataObject parent, int depth)
    {
        // Depths 0 to 9 run, so comments up to ten levels below the posting are checked. Deeper
        // replies are ignored, which also bounds the recursion.
        if (depth >= MaxCommentDepth)
            return;

        foreach (var property in parent.Properties)
        {
            // The name match is ordinal, so a property spelled Comment is not walked.
            if (property.Object is not null && property.Name.Equals("comment", StringComparison.Ordinal))
            {
                validator.AddMissingNestedRules(property.Object, CommentRules);
                // The author lookup is case-insensitive, unlike the comment name check above.
                var author = property.Object.FindProperty("author", StringComparison.OrdinalIgnoreCase);

                if (author?.Object is not null)
                {
                    validator.AddMissingNestedRules(author.Object, CommentAuthorRules);
                }

                ReportInteractionCounters(validator, property.Object);
                // Each reply level is handled by this same method, one level deeper.
                ReportComments(validator, property.Object, depth + 1);
            }
        }
    }

    private static void ReportInteractionCounters(GoogleStructuredDataValidator validator, StructuredDataObject parent)
    {
        foreach (var property in parent.Properties)
        {
            if (property.Object is not null && property.Name.Equals("interactionStatistic", StringComparison.Ordinal))
            {
                validator.AddMissingNestedRules(property.Object, InteractionCounterRules);
                CheckInteractionType(property.Object.FindProperty("interactionType", StringComparison.Ordinal));
            }
        }
    }

    private static void CheckInteractionType(StructuredDataProperty? interactionType)
    {
        // An interactionType that already carries an error is not flagged again.
        if (interactionType is null || interactionType.Error is not null)
            return;

        // The type comes from a nested object's @type value, then from its SchemaType, or else
        // from a plain value's string.
        var schemaType = interactionType.Object is { } interactionObject
            ? interactionObject.FindProperty("@type", StringComparison.Ordinal)?.Value?.ToString()
                ?? interactionObject.SchemaType
            : interactionType.Value?.ToString();

        if (string.IsNullOrEmpty(schemaType))
            return;

        // A null result becomes empty, which is never in the set and so is flagged.
        var normalisedType = SchemaHelper.NormaliseSchemaType(schemaType.Trim()) ?? string.Empty;

        // Example: a type that normalises to FollowAction is flagged, while LikeAction passes.
        if (!SupportedInteractionTypes.Contains(normalisedType))
        {
            interactionType.Error = ErrorType.UnsupportedInteractionType;
        }
    }
}
