/*
 * Validates BlogPosting with the Article rules and checks, under its own name.
 */
namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class BlogPosting : ArticleValidator
{
    public BlogPosting() : base("BlogPosting") { }
}
