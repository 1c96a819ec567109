
/*
 * Validates Article, and through the name-taking constructor subtypes such as BlogPosting, with
 * one shared table of recommended properties. Image checks run only when an image is present. An
 * inline author without @id gets name and url|sameAs recommendations.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class ArticleValidator : GoogleStructuredDataValidator
{
    public ArticleValidator() : this("Article") { }
    /// <summary>
    /// Subclasses pass their own type name but reuse the Article rules.
    /// </summary>
    public ArticleValidator(string name) : base(TypeRules, name, "Article", true) { }

    private static readonly ValidatorProperty[] TypeRules =
    [
        Recommended("author", "Person|Organization", ValidateAuthorNameAndUrl),
        Recommended("dateModified"),
        Recommended("datePublished"),
        Recommended("headline"),
        Recommended("image")
    ];

    private static readonly ValidatorProperty[] AuthorRules =
    [
        Recommended("name"),
        Recommended("url|sameAs")
    ];

    protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject,
        bool isAmp, StructuredDataProperty? property)
    {
        if (@object.HasProperty("image"))
        {
            HasMultipleHighResolutionImages(@object);
        }
    }

    private static void ValidateAuthorNameAndUrl(GoogleStructuredDataValidator validator, StructuredDataObject @object,
        StructuredDataProperty property)
    {
        // A plain-text author, or a reference carrying @id, is skipped.
        if (property.Object?.HasProperty("@id") ?? true) return;

        validator.AddMissingNestedRules(property.Object, AuthorRules);
    }
}
