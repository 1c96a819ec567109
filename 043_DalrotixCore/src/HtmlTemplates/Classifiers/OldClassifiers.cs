/*
 * Labels a crawled page with a WordPress-style page type by testing its URL path and its body
 * classes. Classify asks a fixed chain of detectors in turn and returns the first label that
 * matches, falling back to "Content Page". Each detector keeps its own key in the SavedClassifier
 * map. Once one of its candidate selectors matches a page, that selector is stored, and from then
 * on the stored selector alone decides for every later page. The instance also remembers whether
 * it has already returned a homepage.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public class OldClassifiers : BaseClassifier
{
    /// <summary>
    /// Matches a segment made only of digits and ending in a slash, such as "12/"; as the digit run
    /// may be empty, a lone "/" matches too.
    /// </summary>
    static Regex _pageWithFolderSegment = new Regex("^[0-9]*\\/$", RegexOptions.Compiled);
    /// <summary>
    /// Same as above without the slash, so "12" matches and so does an empty string.
    /// </summary>
    static Regex _pageWithoutFolderSegment = new Regex("^[0-9]*$", RegexOptions.Compiled);
    /// <summary>
    /// Unanchored, so it finds the class anywhere inside a longer class list, for example "blog
    /// paged-3"; it also matches inside "search-paged-3".
    /// </summary>
    static Regex _pagedNumberClass = new Regex("paged-\\d", RegexOptions.Compiled);
    static Regex _searchPagedNumberClass = new Regex("search-paged-\\d", RegexOptions.Compiled);
    /// <summary>
    /// These class patterns need at least one digit after the dash, so "postid-" on its own does
    /// not match.
    /// </summary>
    static Regex _postIdClass = new Regex("postid-\\d", RegexOptions.Compiled);
    static Regex _pageIdClass = new Regex("page-id-\\d", RegexOptions.Compiled);
    static Regex _categoryIdClass = new Regex("category-\\d", RegexOptions.Compiled);

    static string[] _homeSelectors =
        {
            "body.page-template-home-page",
            "body.home"
        };

    static string[] _productCategorySelectors = {"body.tax-product_cat"};
    static string[] _productSelectors = {"body.single-product"};
    static string[] _customerAccountSelectors = {"body.woocommerce-account"};
    static string[] _cartSelectors = {"body.woocommerce-checkout"};
    static string[] _searchSelectors = {"body.search"};
    static string[] _pageSelectors = {"body.page", "body.page-template"};
    static string[] _postSelectors = {"body.single-post"};
    static string[] _blogSelectors = {"body.blog"};
    static string[] _blogCategorySelectors = {"body.archive"};

    /// <summary>
    /// Set the first time "Homepage" is returned and never cleared, so each instance labels at most
    /// one page as the homepage.
    /// </summary>
    private bool _hasHomeAlreadyBeenFound;

    /// <summary>
    /// The saved map and the fixed name "WordPress" go to the base constructor; the SavedClassifier
    /// lookups below come from that base class.
    /// </summary>
    public OldClassifiers(
        IDictionary<string, IDictionary<string, string>> savedClassifier)
        : base(savedClassifier, "WordPress")
    {
    }

    /// <summary>
    /// Order settles overlaps: a page that several detectors would accept gets the earliest label.
    /// For example, a body with both "blog" and "single-post" classes returns "Blog", because
    /// IsBlog runs before IsBlogPost. Only the detector that answers true can store a selector,
    /// since Classify returns at once.
    /// </summary>
    public override string Classify(Uri uri, IQueryableHtmlDocument dom)
    {
        // Home page
        if (IsHome(uri, dom))
        {
            // From here on IsHome returns false at once, so later pages, even "/" with a query,
            // fall through to the other detectors.
            _hasHomeAlreadyBeenFound = true;
            return "Homepage";
        }

        // Blog
        if (IsBlog(uri, dom))
        {
            return "Blog";
        }

        // Blog Post
        if (IsBlogPost(uri, dom))
        {
            return "Blog Post";
        }

        // Content page
        if (IsContentPage(dom))
        {
            return "Content Page";
        }

        // Search
        if (IsSearchResults(dom))
        {
            return "Search Results";
        }

        // Archive page (blog post listing date based)
        if (IsBlogDateArchive(dom))
        {
            return "Date Archive";
        }

        // Blog Category page (blog post listing category based)
        if (IsBlogCategory(dom))
        {
            return "Blog Category";
        }

        // Blog Post Tag page (blog post listing tagged)
        if (IsBlogTag(dom))
        {
            return "Blog Tag";
        }

        // Recipe
        if (IsRecipe(dom))
        {
            return "Recipe";
        }

        // Recipe List
        if (IsRecipeList(dom))
        {
            return "Recipe List";
        }

        // Shop
        if (IsShopHome(dom))
        {
            return "Shop Home";
        }

        // Product Tag page
        if (IsProductTag(dom))
        {
            return "Product Tag";
        }

        // Product Category page
        if (IsProductCategoryExact(uri, dom))
        {
            return "Product Category";
        }

        // Product page
        if (IsProductExact(uri, dom))
        {
            return "Product";
        }

        // content page
        return "Content Page";
    }

    private bool IsHome(Uri uri, IQueryableHtmlDocument dom)
    {
        if (_hasHomeAlreadyBeenFound)
        {
            return false;
        }

        // The site root has PathAndQuery "/", and a root URL with a query such as "/?lang=en"
        // starts with "/?"; either counts as home before any selector is looked at, and nothing is
        // stored for it.
        if (uri.PathAndQuery == "/" || uri.PathAndQuery.StartsWith("/?"))
        {
            return true;
        }

        // A stored Home selector replaces the candidate list entirely: any number of matches above
        // zero means home, and no match means not home.
        if (SavedClassifier.ContainsKey("Home"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["Home"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }

            return false;
        }
        else
        {
            // selectors are in priority order
            string[] testSelectors = new [] {"body.home", "body.homepage", 
                "body[class*='home']", "body[id*='home']",
                "body[class*='homepage']", "body[id*='homepage']"};

            // Substring selectors such as body[class*='home'] also catch classes like
            // "page-template-home-page", so the exact class checks are tried first.
            foreach (string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);
                        
                // Discovery is stricter than the stored check: a candidate counts only when
                // exactly one element matches, while the stored selector above needs one or more.
                if (found.Length == 1)
                {
                    // Add cannot meet an existing "Home" key here, because this branch runs only
                    // when that key is absent; the selector stored now is reused for every later
                    // page.
                    SavedClassifier.Add("Home", selector);
                    return true;
                }
            }
        }

        return false;
    }
    
    /// <summary>
    /// Checks for a single product page; it shares the "Product" key with IsProduct, so a selector
    /// stored by either one serves both.
    /// </summary>
    private bool IsProductExact(Uri uri, IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("Product"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["Product"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }

            return false;
        }
        else
        {
            string[] testSelectors = new [] {"body.single-product"};

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                // As in IsHome, discovery needs exactly one matching element, while later pages
                // pass with any match of the stored selector.
                if (found.Length == 1)
                {
                    SavedClassifier.Add("Product", selector);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// With its candidate list empty, this returns true only through a "Product" selector stored
    /// earlier, for example "body.single-product" saved by IsProductExact.
    /// </summary>
    private bool IsProduct(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("Product"))
        {
            string findForSelector = SavedClassifier["Product"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
            else
            {
                return false; 
            }
        }
        else
        {
            string[] testSelectors = new string[] { };

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length == 1)
                {
                    SavedClassifier.Add("Product", selector);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Looks for product listings in two passes: specific container classes first, then broader
    /// substring matches on the class attribute. The first selector with any match is stored under
    /// "ProductCategory", the same key that IsProductCategoryExact reads.
    /// </summary>
    private bool IsProductCategory(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("ProductCategory"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["ProductCategory"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            // Order matters because the first hit is stored: a page with both ".products" and
            // ".product-list" stores ".products", and later pages are judged only against that.
            string[] testSelectors = new[] {
                ".product-listing-container",
                ".product-grid",
                ".product-item__carousel",
                ".product-feed-layout",
                ".product-category",
                ".products",
                ".page_products",
                ".category:not(.archive)",
                ".catalog-category-view",
                ".category-container",
                ".category-products",
                ".collection-template",
                ".wsite-com-category-product",
                ".subcategory-page",
                ".deals-container",
                ".deals-listing",
                ".deals",
                ".product-list",
                ".productList",
                ".productListing",
                "[class*='listing']",
                "[class*='category-']"
            };

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("ProductCategory", selector);
                    return true;
                }
            }

            // Tried only when nothing above matched; [class*='...'] accepts any class attribute
            // containing the text, so "[class*='subcategory']" also hits "subcategory-grid".
            string[] testLooseSelectors = new[] {
                "[class*='productlist']",
                "[class*='product-list']",
                "[class*='productList']",
                "[class*='product listing']",
                "[class*='product-listing']",
                "[class*='product-grid__item']",
                "[class*='category-listing']",
                "[class*='categoryPage']",
                "[class*='category-page']",
                "[class*='categorypage']",
                "[class*='ProductGrid']",
                "[class*='browseProducts']",
                "[class*='subcategory']",
                "[class*='listing']"
            };

            foreach (string selector in testLooseSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("ProductCategory", selector);
                    return true;
                }
            }
          
        }

        return false;
    }

    /// <summary>
    /// Checks body classes for product category or product archive pages. The first match is
    /// stored, so if the first such page carries body.tax-product_cat, a later page with only
    /// body.post-type-archive-product no longer matches here.
    /// </summary>
    private bool IsProductCategoryExact(Uri uri, IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("ProductCategory"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["ProductCategory"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            string[] testSelectors = new[] {
                "body.tax-product_cat",
                "body.post-type-archive-product"
            };

            foreach (string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("ProductCategory", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsProductTag(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("ProductTag"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["ProductTag"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
                
            return false;
        }
        else
        {
            // The compound selector has no space between the classes, so archive and
            // tax-product_tag must both sit on the body element itself.
            string[] testSelectors = new [] {"body.archive.tax-product_tag"};

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("ProductTag", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsBlogCategory(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("BlogCategory"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["BlogCategory"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
                
            return false;
        }
        else
        {
            // Both archive and category must be on the body, so a body carrying only the category
            // class does not qualify.
            string[] testSelectors = new [] {"body.archive.category" };

            foreach (string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("BlogCategory", selector);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same stored-or-discover pattern, keyed "BlogTag"; discovery accepts one or more matches.
    /// </summary>
    private bool IsBlogTag(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("BlogTag"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["BlogTag"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }

            return false;
        }
        else
        {
            string[] testSelectors = new [] { "body.archive.tax-post_tag" };

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("BlogTag", selector);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Runs before IsProductCategoryExact in Classify and tests the same
    /// body.post-type-archive-product class, so such a page gets "Shop Home" while this detector
    /// has no stored selector or its stored one matches.
    /// </summary>
    private bool IsShopHome(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("ShopHome"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["ShopHome"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }

            return false;
        }
        else
        {
            string[] testSelectors = new[] {"body.post-type-archive-product"};

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("ShopHome", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsSearchResults(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("SearchResults"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["SearchResults"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
                
            return false;
        }
        else
        {
            // Needs both archive and search-results on the body. IsContentPage runs earlier, so a
            // search page whose body also has page-template is labelled "Content Page" while no
            // other ContentPage selector has been stored.
            string[] testSelectors = new[]
        {
            "body.archive.search-results",
        };

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("SearchResults", selector);
                    return true;
                }
            }
        }
        return false;

    }


    private bool IsBlogDateArchive(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("BlogDateArchive"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["BlogDateArchive"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }

            return false;
        }
        else
        {
            // Both archive and date must be on the body; stored under "BlogDateArchive" after the
            // first hit.
            string[] testSelectors = new[] {"body.archive.date"};

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("BlogDateArchive", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsBlog(Uri uri, IQueryableHtmlDocument dom)
    {
        // These path checks run before any stored selector and ignore case, so "/blog", "/BLOG/"
        // and "/blog?page=2" all count. "/blog-news" and "/blog/my-post" do not, and the latter is
        // left to IsBlogPost.
        if (uri.PathAndQuery.Equals("/blog/", StringComparison.OrdinalIgnoreCase) ||
            uri.PathAndQuery.Equals("/blog", StringComparison.OrdinalIgnoreCase) ||
            uri.PathAndQuery.StartsWith("/blog/?", StringComparison.OrdinalIgnoreCase) ||
            uri.PathAndQuery.StartsWith("/blog?", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A path match stores nothing; only the selector fallback below writes the "Blog" key.
        if (SavedClassifier.ContainsKey("Blog"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["Blog"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
                
            return false;
        }
        else
        {
            string[] testSelectors = new[] {"body.blog"};

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("Blog", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsRecipe(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("Recipe"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["Recipe"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
            return false;
        }
        else
        {
            // The first match is stored: if the first recipe page seen carries
            // body.post-type-archive-recipe, later single recipe pages with only
            // body.single-recipe will fail the stored selector.
            string[] testSelectors = new[]
        {
            "body.post-type-archive-recipe",
            "body.recipe",
            "body.single-recipe"
        };

            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("Recipe", selector);
                    return true;
                }
            }
        }

        return false;
    }


    private bool IsRecipeList(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("RecipeList"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["RecipeList"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
                
            return false;
        }
        else
        {
            // Same pattern, keyed "RecipeList". It runs after IsRecipe, so a page whose body has
            // both "recipe" and "recipe-category-automated" is labelled "Recipe".
            string[] testSelectors = new [] {"body.recipe-category-automated"};

            foreach (string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("RecipeList", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsContentPage(IQueryableHtmlDocument dom)
    {
        if (SavedClassifier.ContainsKey("ContentPage"))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["ContentPage"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }

            return false;
        }
        else
        {
            // Only body.page-template is tried, so a body with just the "page" class falls through
            // to later detectors and, if none match, gets the same label by default.
            string[] testSelectors = new[] {"body.page-template"};

            foreach (string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    SavedClassifier.Add("ContentPage", selector);
                    return true;
                }
            }
        }

        return false;
    }

    private bool IsBlogPost(Uri uri, IQueryableHtmlDocument dom)
    {
        // Check basic trivial cases first
        if (uri.PathAndQuery.IndexOf("/blog/", StringComparison.OrdinalIgnoreCase) > -1)
        {
            if (!SavedClassifier.ContainsKey("BlogPost"))
            {
                // Records the "BlogPost" key with an empty selector; an empty selector still lets
                // the DOM fallback list below be tried afterwards.
                SavedClassifier.Add("BlogPost", string.Empty);
            }
            return true;
        }

        if (SavedClassifier.ContainsKey("BlogPost") && !string.IsNullOrEmpty(SavedClassifier["BlogPost"]))
        {
            // then test existing selector
            string findForSelector = SavedClassifier["BlogPost"];

            var found = dom.QuerySelectorAll(findForSelector);

            if (found.Length > 0)
            {
                return true;
            }
                
            return false;
        }
        else
        {
            // Check DOM. 
            string[] testSelectors = new[]
        {
            "body.single-post",
            "body.post-template-default",
            "body[class*='post-template']",
            "body[class*='postid-']:not(.single-product)"
        };

            // The last candidate excludes bodies with the single-product class, so product pages
            // that carry a postid- class are left to the product detectors.
            foreach(string selector in testSelectors)
            {
                var found = dom.QuerySelectorAll(selector);

                if (found.Length > 0)
                {
                    // The indexer is used instead of Add because the key may already exist with
                    // the empty value from the path branch, and Add would throw on a duplicate
                    // key.
                    SavedClassifier["BlogPost"] = selector;
                    return true;
                }
            }
        }

        return false;
    }
}
