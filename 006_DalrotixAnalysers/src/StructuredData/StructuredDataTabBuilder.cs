/*
 * Renders structured-data analysis results as one HTML fragment of tabbed panels: a Schema tab, an
 * Entities tab, and a Search Features tab placed first and made active when any search features
 * exist. Each tab groups its objects by a key, lists the groups in a left menu with error and
 * warning totals, and renders one pane per group on the right. Each object in a pane becomes a
 * collapsible table whose properties are written by BuildProperties and AddProperty. Those two
 * methods call each other to walk nested objects, adding 20px of indent per level. PrintError
 * turns a property's ErrorType into a colored message, using the two static lookup tables.
 */
using System;
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Pluralize.NET;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Analysers.StructuredData.Validation;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Analysers.StructuredData;

public static class StructuredDataTabBuilder
{
    /// <summary>
    /// Shared by the menu labels and the pane headings so that both pluralize names the same way.
    /// </summary>
    private static readonly IPluralize Pluralizer = new Pluralizer();

    /// <summary>
    /// Built once from every declared ErrorType value, so PrintError can look up descriptions
    /// instead of reading the attribute on each call.
    /// </summary>
    private static readonly FrozenDictionary<ErrorType, string> ErrorDescriptions =
        Enum.GetValues<ErrorType>().ToFrozenDictionary(e => e, e => e.DescriptionAttr());

    /// <summary>
    /// Each text starts with ". " because PrintError appends it right after the error description,
    /// making one sentence. When an error has an entry here, PrintError skips the schema-based
    /// suffixes.
    /// </summary>
    private static readonly FrozenDictionary<ErrorType, string> GoogleRuleDetails =
        new Dictionary<ErrorType, string>
        {
            [ErrorType.BreadcrumbNeedsTwoListItems] = ". Google requires a BreadcrumbList with at least two ListItems.",
            [ErrorType.DatasetDescriptionLength] = ". Google requires a description between 50 and 5000 characters long.",
            [ErrorType.EduQuestionTypeMustBeFlashcard] = ". Google requires the fixed value Flashcard.",
            [ErrorType.MultipleAcceptedAnswers] = ". Google allows only one acceptedAnswer for each Question.",
            [ErrorType.CssSelectorMustBeClassSelector] = ". Google says to use only .class selectors for cssSelector.",
            [ErrorType.VacationRentalTooFewImages] = ". Google requires a minimum of 8 photos of the listing.",
            [ErrorType.CoordinatePrecisionTooLow] = ". Google requires a latitude and longitude with at least 5 decimal places.",
            [ErrorType.ClipStartOffsetNotUnique] = ". Google says that no two clips of the same video can share a start time.",
            [ErrorType.LogoTooSmall] = ". Google requires a logo image of at least 112x112px.",
            [ErrorType.InvalidRatingValue] = ". Must be a number, fraction or percentage, for example 4, 60% or 6 / 10.",
            [ErrorType.InvalidCurrencyCode] = ". Must be a three-letter <a class=\"external-link\" data-link-url=\"https://en.wikipedia.org/wiki/ISO_4217\">ISO 4217</a> code.",
            [ErrorType.ProsAndConsNeedTwoStatements] = ". Google requires at least two statements in positiveNotes and negativeNotes together.",
            [ErrorType.CarouselPositionNotPositiveInteger] = ". Google says the item's position in the carousel is a 1-based number.",
            [ErrorType.CarouselUrlsNotUnique] = ". Google requires a different URL for each item in the carousel.",
            [ErrorType.InvalidTimeValue] = ". For example 09:00 or 17:30:00.",
            [ErrorType.CarouselNeedsTwoListItems] = ". Google requires a carousel ItemList with at least two ListItems.",
            [ErrorType.CarouselItemsNotOneType] = ". Google requires all items in a carousel to be of the same type.",
            [ErrorType.CarouselNeedsThreeCourses] = ". Google requires at least three courses in a course list.",
            [ErrorType.EventTimeNotKnown] = ". Google does not recommend a start at midnight or an end at 23:59:59. If the time is not known, give the date only.",
            [ErrorType.InvalidEmploymentType] = ". Use one of these case-sensitive values: FULL_TIME, PART_TIME, CONTRACTOR, TEMPORARY, INTERN, VOLUNTEER, PER_DIEM, OTHER.",
            [ErrorType.UnsupportedInteractionType] = ". Google supports LikeAction, DislikeAction, ViewAction, CommentAction, ReplyAction and ShareAction.",
            [ErrorType.TextWhereEntityExpected] = ". Give an object with an @type instead of text.",
        }.ToFrozenDictionary();

    /// <summary>
    /// Sorts a property's indices (into its siblings list) for display: properties with errors below 300 first,
    /// then those without errors, then those with errors of 300 and above. Within a band properties are ordered
    /// by error number, then by name, then by their original position.
    /// </summary>
    private readonly struct PropertyDisplayOrder(List<StructuredDataProperty> properties) : IComparer<int>
    {
        public int Compare(int x, int y)
        {
            // Both arguments are indices into the properties list, not the properties themselves,
            // so ties can fall back to the original position.
            var a = properties[x];
            var b = properties[y];
            var d = Band(a.Error).CompareTo(Band(b.Error));
            if (d is not 0)
            {
                return d;
            }

            // Band 0 and band 2 both require an error, so once the bands are equal, a.Error having
            // a value means b.Error has one too and b.Error.Value is safe to read.
            if (a.Error.HasValue)
            {
                var e = (int)a.Error.Value;
                d = e.CompareTo((int)b.Error.Value);
                if (d is not 0)
                {
                    return d;
                }
            }

            d = Comparer<string>.Default.Compare(a.Name, b.Name);
            // Breaking name ties by original index makes the order fully determined, because
            // Span.Sort is not a stable sort.
            return d is 0 ? x.CompareTo(y) : d;
        }

        /// <summary>
        /// Example: no error gives 1, an error numbered 150 gives 0 and an error numbered 320 gives
        /// 2, so the 150 property sorts first and the 320 property sorts last.
        /// </summary>
        private static int Band(ErrorType? error)
        {
            if (!error.HasValue)
            {
                return 1;
            }

            return (int)error.Value is >= 300 ? 2 : 0;
        }
    }

    /// <summary>
    /// The data-tab values written in the menu must match the data-tab values on the tab divs
    /// below. Exactly one of each pair carries the active class.
    /// </summary>
    public static string Build(StructuredDataAnalyzerResults results)
    {
        var html = new StringBuilder();

        html.Append("<div id=\"structured-data-analyzer-results\">");
        html.Append("<div class=\"ui menu tabs bottom-margined\">");

        // Search Features is shown only when there is something to list. In that case it takes the
        // active state that Schema otherwise holds.
        if (results.SearchFeatures.Count > 0)
        {
            html.Append("   <a class=\"active item\" data-tab=\"search-features\">Search Features</a>");
            html.Append("   <a class=\"item\" data-tab=\"schema\">Schema</a>");
        }
        else
        {
            html.Append("   <a class=\"active item\" data-tab=\"schema\">Schema</a>");
        }

        html.Append("   <a class=\"item\" data-tab=\"entities\">Entities</a>");

        html.Append("</div>");

        if (results.SearchFeatures.Count > 0)
        {
            html.Append("<div class=\"ui active tab\" data-tab=\"search-features\">");
            BuildHtmlTab(html, "Search Features", results.SearchFeatures, true);
            html.Append("</div>");

            html.Append("<div class=\"ui tab\" data-tab=\"schema\">");
            BuildHtmlTab(html, "Schema", results.GraphEntities, false);
            html.Append("</div>");
        }
        else
        {
            html.Append("<div class=\"ui active tab\" data-tab=\"schema\">");
            BuildHtmlTab(html, "Schema", results.GraphEntities, false);
            html.Append("</div>");
        }

        // The Entities tab is always rendered, whatever the other tabs contain.
        html.Append("<div class=\"ui tab\" data-tab=\"entities\">");
        BuildHtmlTab(html, "Entities", results.SchemaEntities, false);
        html.Append("</div>");

        html.Append("</div>");

        return html.ToString();
    }

    /// <summary>
    /// Groups the objects, writes a left-hand menu entry per group, then writes the matching
    /// content panes. The menu entries and panes are paired by position through the keys array.
    /// </summary>
    private static void BuildHtmlTab(StringBuilder html, string tabName, List<StructuredDataObject> structuredDataObjects, bool searchFeatures)
    {
        var entityMap = new Dictionary<string, HashSet<string>>();
        var groupedStructuredData = new Dictionary<string, List<StructuredDataObject>>();

        foreach (var structuredDataObject in structuredDataObjects)
        {
            var key = string.Empty;
            // In the search-features tab, objects are grouped by their Google feature name,
            // falling back to the schema type and then to "Unknown". Other tabs group by schema
            // type only.
            if (searchFeatures)
            {
                key = structuredDataObject.GoogleSearchFeature ?? structuredDataObject.SchemaType ?? "Unknown";
            }
            else
            {
                key = structuredDataObject.SchemaType ?? "Unknown";
            }

            if (groupedStructuredData.ContainsKey(key))
            {
                // Search-feature groups keep every object. Other groups keep only the first object
                // for each EntityId, so an entity reached by several paths is listed once per
                // type.
                if (searchFeatures == true)
                {
                    groupedStructuredData[key].Add(structuredDataObject);
                }
                else if (entityMap[key].Contains(structuredDataObject.EntityId) == false)
                {
                    groupedStructuredData[key].Add(structuredDataObject);
                    entityMap[key].Add(structuredDataObject.EntityId);
                }

            } else 
            {
                // The first object of a new key is always added, and its EntityId is recorded so
                // later duplicates are skipped.
                groupedStructuredData.Add(key, new List<StructuredDataObject>() { structuredDataObject });
                entityMap.Add(key, new HashSet<string>() { structuredDataObject.EntityId });
            }

        }

        // Example: "Search Features" becomes "search_features". A group named "Local Business"
        // then gets the slug "search_features-local_business".
        var slugTabName = Slug(tabName);

        html.Append("<div class='splitter'>");
        html.Append("<div class='splitter-33'>");
        html.Append("<div class='ui vertical menu fluid'>");
        html.Append("<div class='item header clear'>");
        html.Append($"<span class='left floated'>{HttpUtility.HtmlEncode(tabName)} Found (click to view)</span>");
        html.Append("<span class='right floated'>");
        html.Append("</span></div>");

        var index = 0;
        var keys = new string[groupedStructuredData.Count];
        // The dictionary is not modified between this loop and the pane loop below, so both
        // enumerate in the same order and keys[index] matches the pane at the same index.
        foreach (var (name, objectsOfType) in groupedStructuredData)
        {
            var tabSlug = $"{slugTabName}-{Slug(name)}";
            keys[index] = tabSlug;
            html.Append("<a class='item clear");
            // The first menu entry is active, matching the first pane that BuildHtml also marks
            // active.
            if (index is 0)
            {
                html.Append(" active");
            }

            html.Append("' data-tab='");
            html.Append(HttpUtility.HtmlEncode(tabSlug));
            html.Append("'>");

            html.Append("<span class='left floated'>");
            // Groups with several objects show a pluralized name and a count, for example
            // "Products (3)". A single object shows the plain name.
            if (objectsOfType.Count > 1)
            {
                var pluralized = Pluralizer.Pluralize(name);
                html.Append(HttpUtility.HtmlEncode(pluralized));
                html.Append(" (");
                html.Append(objectsOfType.Count);
                html.Append(')');
            }
            else
            {
                html.Append(HttpUtility.HtmlEncode(name));
            }

            html.Append("</span>");

            html.Append("<span class='right floated'>");
            var errorCount = 0;
            var warningCount = 0;
            foreach (var o in objectsOfType)
            {
                // A group's error total adds schema and Google errors over all its objects.
                // Warnings are summed too, but they are shown only in the search-features tab.
                errorCount += o.SchemaValidationErrors + o.GoogleValidationErrors;
                warningCount += o.GoogleValidationWarnings;
            }
            html.Append($" <span class=\"error\">{errorCount} Errors</span>&nbsp;&nbsp;");
            if (searchFeatures)
            {
                html.Append($" <span class=\"warning\">{warningCount} Warnings</span>");
            }

            html.Append("</span></a>");

            index += 1;
        }

        html.Append("</div>");
        html.Append("</div>");

        html.Append("<div class='splitter-66'>");
        html.Append("<div class='structured-data'>");
        index = 0;
        foreach (var o in groupedStructuredData.Values)
        {
            BuildHtml(html, index, keys[index], o, searchFeatures);
            index += 1;
        }
        html.Append("</div>");
        html.Append("</div>");

        html.Append("</div>");
    }

    /// <summary>
    /// Only spaces and slashes are replaced, and the result is lowercased. Other characters stay
    /// and are HTML-encoded where the slug is written.
    /// </summary>
    private static string Slug(string name) => name.ToLower().Replace(" ", "_").Replace("/", "_");

    /// <summary>
    /// The listed feature names map to fixed page slugs. Any other name is lowercased with its
    /// spaces turned into hyphens, so "Local Business" becomes
    /// ".../structured-data/local-business".
    /// </summary>
    public static string GoogleDocumentationUrl(string googleSearchFeature)
    {
        var googleDoc = googleSearchFeature switch
        {
            "Sitelinks Search Box" => "sitelinks-searchbox",
            "Q&A" => "qapage",
            "Education Q&A" => "education-qa",
            "MathSolver" => "math-solvers",
            "Fact Check" => "factcheck",
            "Employer Aggregate Rating" => "employer-rating",
            "ImageObject" => "image-license-metadata",
            "Learning Video" or "LearningResource" => "learning-video",
            "Subscription and Paywalled Content" => "paywalled-content",
            _ => googleSearchFeature.Replace(" ", "-").ToLower()
        };


        return $"https://developers.google.com/search/docs/appearance/structured-data/{googleDoc}";
    }

    /// <summary>
    /// Writes one group's pane: a heading segment, then one accordion table per object. The key
    /// must be the data-tab slug of the matching menu entry.
    /// </summary>
    private static void BuildHtml(
        StringBuilder html,
        int index,
        string key,
        List<StructuredDataObject> objects,
        bool searchFeatures)
    {
        html.Append("<div class='ui tab");
        if (index == 0)
        {
            html.Append(" active");
        }

        html.Append($"' data-tab='{HttpUtility.HtmlEncode(key)}'>");

        html.Append("<div class='ui segment'>");
        // The heading is taken from the first object only, because every object in a group shares
        // the group's key.
        var firstObject = objects[0];
        string searchFeature;
        if (firstObject.GoogleSearchFeature.IsNotNullOrEmpty())
        {
            // A feature name ending in a capital letter is kept as it is, so "Q&A" is not
            // pluralized. Other feature names and schema types are pluralized.
            if (char.IsUpper(firstObject.GoogleSearchFeature.Last()))
            {
                searchFeature = firstObject.GoogleSearchFeature;
            }
            else
            {
                searchFeature = Pluralizer.Pluralize(firstObject.GoogleSearchFeature);
            }
        }
        else
        {
            searchFeature = Pluralizer.Pluralize(firstObject.SchemaType ?? "Unknown");
        }
        
        html.Append(HttpUtility.HtmlEncode(searchFeature));

        if (firstObject.IsGoogleFeature)
        {
            // The URL is JavaScript-string-encoded for the inline openExternalUrl call and then
            // attribute-encoded because it sits inside an onclick attribute.
            html.Append(
                $" - <a onclick=\"openExternalUrl('{HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(GoogleDocumentationUrl(firstObject.GoogleSearchFeature)))}')\">Google Developer Reference</a>");
        }

        html.Append("</div>");

        for (var i = 0; i < objects.Count; i++)
        {
            var structuredDataObject = objects[i];
            html.Append("<table class=\"ui celled table very compact schema-accordion\">");
            html.Append("<thead>");
            html.Append("<tr>");

            html.Append("<th colspan='2'>");
            html.Append("<div class='splitter no-margin'>");
            html.Append("   <div class='splitter-left'><h4><i class='dropdown icon'></i> ");
            
            // The red or green icon follows the same schema-plus-Google error total that is shown
            // on the right of the header.
            var errors = structuredDataObject.SchemaValidationErrors + structuredDataObject.GoogleValidationErrors;
            if (errors > 0)
            {
                html.Append($"<i class='red x icon'></i>");
            }
            else
            {
                html.Append($"<i class='green check circle icon'></i>");
            }

            // The header title is the value of the object's first property named "name", compared
            // case-insensitively. An empty value falls back to "Unnamed - " plus the schema type.
            var structuredDataProperty = structuredDataObject.Properties.FirstOrDefault(p =>
                    p.Name.Equals("name", StringComparison.OrdinalIgnoreCase));

            if (structuredDataProperty?.Value != null && structuredDataProperty?.Value.ToString().IsNotNullOrEmpty() == true)
            {
                html.Append(HttpUtility.HtmlEncode($"{structuredDataProperty.Value }"));
            }
            else 
            {
                html.Append($"Unnamed - {HttpUtility.HtmlEncode(structuredDataObject.SchemaType)}");
            }

            html.Append("</h4>");
            html.Append("</div>");

            html.Append("   <div class='splitter-right align-right'>");

            html.Append($" <span class=\"error\">{errors} Errors</span>&nbsp;&nbsp;");
            
            if (searchFeatures)
            {
                html.Append($" <span class=\"warning\">{structuredDataObject.GoogleValidationWarnings} Warnings</span>");
            }

            html.Append("</div>");


            html.Append("</div>");
            html.Append("</th>");

            // The @id row appears only for ids that came from the markup, not for automatically
            // assigned ones.
            if (structuredDataObject.AutoEntityId is false && structuredDataObject.EntityId.IsNotNullOrEmpty())
            {
                html.Append("<tr>");
                html.Append("<th colspan='2'>");
                html.Append($"<p>@id: {HttpUtility.HtmlEncode(structuredDataObject.EntityId)}</p>");
                html.Append("</th>");
                html.Append("</tr>");
            }



            html.Append("</thead>");
            html.Append("<tbody");
            // Only the first object's body starts expanded. Later tables render with hidden
            // bodies, leaving the accordion to toggle them.
            if (i > 0)
            {
                html.Append(" style='display: none;'");
            }

            html.Append('>');

            html.Append("<tr>");
            html.Append($"<td class=\"collapsing\">Format</td>");
            html.Append("<td>");
            // Any format other than JSON-LD is labelled Microdata.
            if (structuredDataObject.Format != VocabularyFormat.JsonLD)
            {
                html.Append("Microdata");
            }
            else
            {
                html.Append("JSON-LD");
            }

            html.Append("</td>");
            html.Append("</tr>");
            BuildProperties(structuredDataObject, html, 0);
            html.Append("</tbody>");
            html.Append("</table>");
            
        }
        html.Append("</div>");
    }

    /// <summary>
    /// Writes the rows for one object at the given nesting depth: type rows first, then the id row,
    /// then the remaining properties in PropertyDisplayOrder. AddProperty calls back into this
    /// method for nested objects with depth + 1.
    /// </summary>
    private static void BuildProperties(StructuredDataObject @object, StringBuilder html, int depth)
    {
        // Non-JSON-LD objects get a synthetic "type" row built from SchemaType, shown ahead of any
        // type properties.
        if (@object.Format != VocabularyFormat.JsonLD)
        {
            html.Append("<tr>");
            if (depth is 0)
            {
                html.Append($"<td class=\"collapsing\">");
            }
            else
            {
                // Example: at depth 2 the name cell is indented by 40px.
                html.Append($"<td class=\"collapsing\" style='padding-left:{depth * 20}px'>");
            }

            html.Append("type</td>");
            html.Append("<td>");
            html.Append(HttpUtility.HtmlEncode($"{@object.SchemaType}"));
            html.Append("</td>");

            html.Append("</tr>");
        }

        if (@object.Properties.Count > 0)
        {
            if (@object.Properties.FirstOrDefault(p =>
                    p.Name.Equals("@type", StringComparison.OrdinalIgnoreCase) ||
                    p.Name.Equals("itemtype", StringComparison.OrdinalIgnoreCase)) is not null)
            {
                // Every @type or itemtype property is written here with isType set, so its value
                // renders as a schema.org link.
                foreach (var p in @object.Properties)
                {
                    if (p.Name.Equals("@type", StringComparison.OrdinalIgnoreCase) ||
                        p.Name.Equals("itemtype", StringComparison.OrdinalIgnoreCase))
                    {
                        AddProperty(html, p, depth, true);
                    }
                }
            }

            // Only the first @id or itemid property is rendered. The loop below skips all four
            // type and id names, so none of them is written twice.
            var structuredDataProperty = @object.Properties.FirstOrDefault(p =>
                p.Name.Equals("@id", StringComparison.OrdinalIgnoreCase) ||
                p.Name.Equals("itemid", StringComparison.OrdinalIgnoreCase));

            if (structuredDataProperty is not null)
            {
                AddProperty(html, structuredDataProperty, depth);
            }

            // Collect the indices of all remaining properties, then sort them into display order
            var props = @object.Properties;
            // The rented array can be longer than requested, so only the first count entries are
            // used through the span below.
            var indices = ArrayPool<int>.Shared.Rent(props.Count);

            try
            {
                var count = 0;
                for (var i = 0; i < props.Count; i++)
                {
                    if (!IsTypeOrIdName(props[i].Name))
                    {
                        indices[count++] = i;
                    }
                }

                var sortable = indices.AsSpan(0, count);
                // Indices are sorted rather than the list itself, so the object's Properties order
                // is left unchanged.
                sortable.Sort(new PropertyDisplayOrder(props));

                for (var i = 0; i < sortable.Length; i++)
                {
                    var idx = sortable[i];
                    var prop = props[idx];

                    AddProperty(html, prop, depth);
                }

            }
            finally
            {
                // Returning the array in finally keeps the pool balanced even if rendering a
                // property throws.
                ArrayPool<int>.Shared.Return(indices);
            }



        }
    }

    private static bool IsTypeOrIdName(string name) =>
        name.Equals("@type", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("itemtype", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("@id", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("itemid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes one table row for a property. A plain value gets its value and any error in the data
    /// cell. A property holding an object gets a row with only its error, followed by the nested
    /// object's rows.
    /// </summary>
    private static void AddProperty(StringBuilder html, StructuredDataProperty property, int depth, bool isType = false)
    {
        html.Append("<tr>");
        if (depth is 0)
        {
            html.Append($"<td class=\"collapsing\">");
        }
        else
        {
            html.Append($"<td class=\"collapsing\" style='padding-left:{depth * 20}px'>");
        }

        html.Append(HttpUtility.HtmlEncode($"{property.Name}"));
        html.Append("</td>");

        if (property.Object is null)
        {
            html.Append($"<td class=\"data\">");
            if (property.Value is not null)
            {
                if (isType)
                {
                    var typeValue = $"{property.Value}";
                    html.Append($"<a onclick=\"openExternalUrl('{HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode("https://schema.org/" + typeValue))}')\">{HttpUtility.HtmlEncode(typeValue)}</a>");
                }
                else
                {
                    html.Append(HttpUtility.HtmlEncode(property.Value));
                }
                html.Append("&nbsp;");
            }

            if (property.Error is not null)
            {
                PrintError(html, property, property.Error.Value);
            }

            html.Append("</td>");
            html.Append("</tr>");
            return;
        }

        // For a nested object the data cell holds only the error or a blank, because the object's
        // own rows follow at the next depth.
        html.Append($"<td class=\"data\">");
        if (property.Error is not null)
        {
            PrintError(html, property, property.Error.Value);
        }
        else
        {
            html.Append("&nbsp;");
        }

        html.Append("</td>");

        html.Append("</tr>");

        BuildProperties(property.Object, html, depth + 1);
    }

    /// <summary>
    /// Writes the error span: the icon and class come from the numeric range of the error, then the
    /// description and an optional suffix. Errors without a Google rule detail get a suffix from
    /// the schema.org property definition.
    /// </summary>
    private static void PrintError(StringBuilder html, StructuredDataProperty property, ErrorType error)
    {
        // Values above 300 render as warnings with the Google icon. Values above 200 render as
        // Google errors. Lower values render as errors with the HTML5 icon.
        if ((int)error > 300)
        {
            html.Append($"<span class='warning'><i class=\"google icon\"></i> ");
        }
        else if ((int)error > 200)
        {
            html.Append($"<span class='error'><i class=\"google icon\"></i> ");
        }
        else
        {
            html.Append($"<span class='error'><i class=\"html5 icon\"></i> ");
        }

        // The fallback reads the attribute directly for a value that is not in the prebuilt table.
        html.Append(ErrorDescriptions.TryGetValue(error, out var desc) ? desc : error.DescriptionAttr());
        if (GoogleRuleDetails.TryGetValue(error, out var googleRuleDetail))
        {
            html.Append(googleRuleDetail);

            html.Append($"</span>");
            return;
        }

        // The property is looked up by its name. If no schema property is found, only the
        // description is written.
        var schemaProperty = SchemaRepository.GetProperty(property.Name);
        if (schemaProperty is not null)
        {
            if (error is ErrorType.SupercededProperty)
            {
                // Only the path of the superseding property's URI is kept, with the leading slash
                // trimmed. For example, a LocalPath of "/Thing" becomes "Thing".
                var supercededByProp = schemaProperty.SupercededBy.LocalPath.TrimStart('/');
                html.Append(
                    $". Property name should be changed to <a class=\"external-link\" data-link-url=\"https://schema.org/{supercededByProp}\">{supercededByProp}</a>.");
            }
            else if (error is ErrorType.IncorrectEnumeration && schemaProperty.RangeIncludes.Count > 0)
            {
                // Only the first range type is linked as the enumeration to choose from.
                var rangeInclude = schemaProperty.RangeIncludes[0].LocalPath.TrimStart('/');
                html.Append(
                    $". Must be one of the accepted <a class=\"external-link\" data-link-url=\"https://schema.org/{rangeInclude}#enumbers\">{rangeInclude}</a> values.");
            }
            else if (error is ErrorType.IncorrectCountyCode)
            {
                html.Append(
                    $". Must be a two letter <a class=\"external-link\" data-link-url=\"https://en.wikipedia.org/wiki/ISO_3166-1\">ISO 3166-1 alpha-2</a> code.");
            }
            else if (error is ErrorType.FieldMissingValue or ErrorType.InvalidDataType or ErrorType.InvalidRangeInclude or ErrorType.RecommendedProperty or ErrorType.RequiredProperty)
            {
                // Every range type of the property is linked, and the links are joined with
                // commas. An empty range list leaves the sentence with no types after it.
                html.Append($". Must be a one of these data types: ");
                var rangeIncludes = new List<string>();
                foreach (var r in schemaProperty.RangeIncludes)
                {
                    var rangeInclude = r.LocalPath.TrimStart('/');
                    rangeIncludes.Add(
                        $"<a class=\"external-link\" data-link-url=\"https://schema.org/{rangeInclude}\">{rangeInclude}</a>");
                }

                html.Append(string.Join(", ", rangeIncludes));
            }
        }

        html.Append($"</span>");
    }
}
