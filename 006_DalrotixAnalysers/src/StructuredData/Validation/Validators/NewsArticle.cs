/*
 * Validates NewsArticle markup through ArticleValidator under that type name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class NewsArticle() : ArticleValidator(nameof(NewsArticle));
