/*
 * Holds the display names that classifiers return as page template labels, grouped into general,
 * recipe and shop kinds.
 */
namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class TemplateNames
{
    /// <summary>
    /// Classifiers pass nameof of these members, which gives the member name and not the value:
    /// nameof(TemplateNames.HomePage) is HomePage while the value is Homepage.
    /// </summary>
    public const string HomePage = "Homepage";
    public const string ContentPage = "Content Page";
    public const string Blog = "Blog";
    public const string BlogPost = "Blog Post";
    public const string CustomerAccount = "Customer Account";
    public const string SearchResults = "Search Results";
    public const string DateArchive = "Date Archive";
    public const string BlogTerm = "Blog Term";
    public const string BlogCategory = "Blog Category";
    public const string BlogTag = "Blog Tag";
    /// <summary>
    /// The value is Author, the same literal the classifiers pass as the name for their author
    /// checks.
    /// </summary>
    public const string AuthorTag = "Author";

    // Recipe stuff
    public const string Recipe = "Recipe";
    public const string RecipeList = "Recipe List";

    // shop stuff
    public const string ShopHome = "Shop Home";
    public const string ProductTag = "Product Tag";
    public const string ProductCategory = "Product Category";
    public const string Product = "Product";
    public const string Checkout = "Checkout";

    public const string PrivacyPolicy = "Privacy Policy";
}
