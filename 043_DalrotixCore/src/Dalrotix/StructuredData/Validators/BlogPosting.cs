/*
 * Reuses ArticleValidator's checks for the "BlogPosting" type by passing that name to its base.
 */
namespace Dalrotix.StructuredData.Validators
{
    internal class BlogPosting : ArticleValidator
    {
        public BlogPosting()
            : base("BlogPosting")
        {
        }
    }
}
