/*
 * Turns structured-data analysis results into one HTML fragment: a tab menu and a panel per tab,
 * each panel split into a list of types and a detail pane. Build picks the tabs and hands each
 * object list to BuildHtmlTab, which groups the objects by type and writes the menu. BuildHtml
 * writes one accordion table per object, and BuildProperties and AddProperty call each other to
 * emit property rows, indenting nested objects by depth. PrintError appends validation messages
 * and schema hints. Everything is appended to a single StringBuilder, so the call order is the
 * order of the markup.
 */
using Pluralize.NET;
using Dalrotix.Common.Extensions;
using Dalrotix.StructuredData;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

namespace Dalrotix.Core.StructuredData
{
    /// <summary>
    /// Stateless HTML builder; every method is static and writes into the StringBuilder it is
    /// given.
    /// </summary>
    internal class StructuredDataTabBuilder
    {
        #region Public Static Functions

        /// <summary>
        /// The Search Features tab appears only when there is at least one search feature, and then
        /// it is the active tab; otherwise Schema is active. Entities is always the last tab. Each
        /// menu item's data-tab value must match a panel's data-tab value for the tab switching to
        /// pair them.
        /// </summary>
        public static string Build(StructuredDataAnalyzerResults results)
        {
            var html = new StringBuilder();
            html.Append("<div id=\"structured-data-analyzer-results\">");

            // tabs
            html.Append("<div class=\"ui menu tabs bottom-margined\">");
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

            // The Schema tab is fed GraphEntities and the Entities tab SchemaEntities, as written
            // here.
            if (results.SearchFeatures.Count > 0)
            {
                html.Append("<div class=\"ui active tab\" data-tab=\"search-features\">");
                BuildHtmlTab(html, "Search Features", results.SearchFeatures, true);
                html.Append("</div>");
                html.Append("<div class=\"ui tab\" data-tab=\"schema\">");
                BuildHtmlTab(html, "Schema", results.GraphEntities);
                html.Append("</div>");
            }
            else
            {
                html.Append("<div class=\"ui active tab\" data-tab=\"schema\">");
                BuildHtmlTab(html, "Schema", results.GraphEntities);
                html.Append("</div>");
            }
            // Rendered whatever the other two tabs did.
            html.Append("<div class=\"ui tab\" data-tab=\"entities\">");
            BuildHtmlTab(html, "Entities", results.SchemaEntities);
            html.Append("</div>");

            html.Append("</div>");
            return html.ToString();
        }

        #endregion Public Static Functions

        #region Private Static Functions

        /// <summary>
        /// Groups the objects under a key, then writes a left-hand menu with one item per key and a
        /// right-hand pane with one panel per key. The same unmodified dictionary is walked by each
        /// loop, so menu item n and panel n belong to the same key, and index 0 marks the active
        /// pair in both.
        /// </summary>
        static void BuildHtmlTab(StringBuilder html, string tabName, List<StructuredDataObject> structuredDataObjects, bool searchFeatures = false)
        {
            // Per key, the EntityIds already added; used only to drop duplicates outside the
            // search-features tab.
            var schemaTypes = new Dictionary<string, HashSet<string>>();
            var tabItems = new Dictionary<string, List<StructuredDataObject>>();
            foreach (var item in structuredDataObjects)
            {
                var key = string.Empty;
                // Search features group by feature name first, falling back to the schema type,
                // then "Unknown"; the other tabs group by schema type only.
                if (searchFeatures)
                {
                    key = item.GoogleSearchFeature ?? item.SchemaType ?? "Unknown";
                }
                else
                {
                    key = item.SchemaType ?? "Unknown";
                }
                if (tabItems.ContainsKey(key))
                {
                    // Search-feature items are never deduplicated. On other tabs, a later item
                    // whose EntityId was already seen under the same key is skipped. HashSet
                    // accepts null, so of several items under one key with a null EntityId only
                    // the first is kept.
                    if (searchFeatures)
                    {
                        tabItems[key].Add(item);
                    }
                    else if (!schemaTypes[key].Contains(item.EntityId))
                    {
                        tabItems[key].Add(item);
                        schemaTypes[key].Add(item.EntityId);
                    }
                }
                else
                {
                    // A new key always starts with its item, so every list in tabItems has at
                    // least one element, which BuildHtml relies on when it reads objects[0].
                    tabItems.Add(key, new List<StructuredDataObject>() { item });
                    schemaTypes.Add(key, new HashSet<string>() { item.EntityId });
                }
            }

            html.Append("<div class='splitter'>");
            html.Append("<div class='splitter-33'>");
            html.Append("<div class='ui vertical menu fluid'>");
            var schemaValidationErrors = 0;
            var googleValidationErrors = 0;
            var googleValidationWarnings = 0;
            var schemaTotal = 0;
            foreach (var schemaType in tabItems.Keys)
            {
                var schemaObjects = tabItems[schemaType];
                schemaValidationErrors += schemaObjects.Sum(o => o.SchemaValidationErrors);
                googleValidationErrors += schemaObjects.Sum(o => o.GoogleValidationErrors);
                googleValidationWarnings += schemaObjects.Sum(o => o.GoogleValidationWarnings);
                schemaTotal += schemaObjects.Count;
            }

            html.Append("<div class='item header clear'>");
            html.Append("<span class='left floated'>" + tabName + " Found (click to view)</span>");
            html.Append("<span class='right floated'>");
            html.Append("</span></div>");

            // The label is pluralized only when a key holds more than one object, e.g. three
            // "Product" objects show as "Products (3)", a single one as "Product".
            var pluralizer = new Pluralizer();
            int typeIndex = 0;
            foreach (var schemaType in tabItems.Keys)
            {
                var schemaObjects = tabItems[schemaType];
                html.Append("<a class='item clear");
                if (typeIndex == 0)
                {
                    html.Append(" active");
                }
                html.Append("' data-tab='");
                html.Append(tabName.ToLower().Replace(" ", "_").Replace("/", "_"));
                html.Append("-");
                html.Append(HttpUtility.HtmlEncode(schemaType.ToLower().Replace(" ", "_").Replace("/", "_")));
                html.Append("'>");

                html.Append("<span class='left floated'>");
                if (schemaObjects.Count > 1)
                {
                    var plural = pluralizer.Pluralize(schemaType);
                    html.Append(HttpUtility.HtmlEncode(plural));
                    html.Append(" (");
                    html.Append(schemaObjects.Count);
                    html.Append(")");
                }
                else
                {
                    html.Append(HttpUtility.HtmlEncode(schemaType));
                }
                html.Append("</span>");

                html.Append("<span class='right floated'>");
                // The error count adds schema and Google errors. Warnings are shown only on the
                // search-features tab.
                var schemaErrors = schemaObjects.Sum(o => o.SchemaValidationErrors);
                var googleErrors = schemaObjects.Sum(o => o.GoogleValidationErrors);
                html.Append(string.Format(" <span class=\"error\">{0} Errors</span>&nbsp;&nbsp;", schemaErrors + googleErrors));
                if (searchFeatures)
                {
                    var googleWarnings = schemaObjects.Sum(o => o.GoogleValidationWarnings);
                    html.Append(string.Format(" <span class=\"warning\">{0} Warnings</span>", googleWarnings));
                }
                html.Append("</span>");

                html.Append("</a>");
                typeIndex++;
            }
            html.Append("</div>");
            html.Append("</div>");

            html.Append("<div class='splitter-66'>");
            html.Append("<div class='structured-data'>");
            typeIndex = 0;
            foreach (var schemaType in tabItems.Keys)
            {
                var tabKey = tabName.ToLower().Replace(" ", "_").Replace("/", "_") + "-" + schemaType.ToLower().Replace(" ", "_").Replace("/", "_");
                var schemaObjects = tabItems[schemaType];
                BuildHtml(html, typeIndex, tabKey, schemaObjects, searchFeatures);
                typeIndex++;
            }
            html.Append("</div>");
            html.Append("</div>");

            html.Append("</div>");
        }

        /// <summary>
        /// Writes the panel for one key. The heading comes from the first object; then one table
        /// per object follows. Only the first object's body starts visible, and the rest start
        /// collapsed.
        /// </summary>
        static void BuildHtml(StringBuilder html, int index, string key, List<StructuredDataObject> objects, bool searchFeatures)
        {
            html.Append("<div class='ui tab");
            if (index == 0)
            {
                html.Append(" active");
            }
            html.Append("' data-tab='" + HttpUtility.HtmlEncode(key) + "'>");
            html.Append("<div class='ui segment'>");
            var structuredDataObject = objects[0];
            var pluralizer = new Pluralizer();
            var description = string.Empty;
            // The heading prefers the Google feature name, pluralized, over the schema type. For
            // example, a feature named "Review Snippet" gives the pluralized form of that name.
            if (structuredDataObject.GoogleSearchFeature.IsNotNullOrEmpty())
            {
                description = pluralizer.Pluralize(structuredDataObject.GoogleSearchFeature);
            }
            else
            {
                description = pluralizer.Pluralize(structuredDataObject.SchemaType ?? "Unknown");
            }
            html.Append(HttpUtility.HtmlEncode(description));
            // Maps a feature name to a slug on the Google data-types reference. The listed names
            // get fixed slugs. Any other name has its spaces turned into hyphens and is
            // lowercased, so "Job Posting" becomes "job-posting".
            if (structuredDataObject.IsGoogleFeature)
            {
                var url = string.Empty;
                switch (structuredDataObject.GoogleSearchFeature)
                {
                    case "Sitelinks Search Box":
                        url = "sitelinks-searchbox";
                        break;
                    case "Q&A":
                        url = "qapage";
                        break;
                    case "Fact Check":
                        url = "factcheck";
                        break;
                    case "Employer Aggregate Rating":
                        url = "employer-rating";
                        break;

                    default:
                        url = structuredDataObject.GoogleSearchFeature
                                                  .Replace(" ", "-")
                                                  .ToLower();
                        break;
                }
                // The slug is escaped for the JavaScript string first and then HTML-encoded,
                // because it sits inside a quoted JS call within an HTML attribute.
                html.Append(" - <a onclick=\"openExternalUrl('https://developers.google.com/search/docs/data-types/" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(url)) + "')\">Google Developer Reference</a>");
            }
            html.Append("</div>");
            for (int i = 0; i < objects.Count; i++)
            {
                var structuredDataObject2 = objects[i];

                html.Append("<table class=\"ui celled table very compact schema-accordion\">");
                html.Append("<thead>");

                html.Append("<tr>");
                html.Append("<th colspan='2'>");
                html.Append("<div class='splitter no-margin'>");
                html.Append("   <div class='splitter-left'><h4><i class='dropdown icon'></i> ");
                var errors = structuredDataObject2.SchemaValidationErrors + structuredDataObject2.GoogleValidationErrors;
                if (errors > 0)
                {
                    html.Append("<i class='red x icon' />");
                }
                else
                {
                    html.Append("<i class='green check circle icon' />");
                }
                // The row title is the value of a property named "name", in any letter case; if
                // that property is missing, null or empty, the title is "Unnamed".
                var property = structuredDataObject2.Properties.FirstOrDefault(p => p.Name.Equals("name", System.StringComparison.InvariantCultureIgnoreCase));
                if (property != null && property.Value != null && property.Value.ToString().IsNotNullOrEmpty())
                {
                    html.Append(HttpUtility.HtmlEncode(property.Value.ToString()));
                }
                else
                {
                    html.Append("Unnamed");
                }
                html.Append("</h4>");
                html.Append("</div>");
                html.Append("   <div class='splitter-right align-right'>");
                html.Append(string.Format(" <span class=\"error\">{0} Errors</span>&nbsp;&nbsp;", errors));
                if (searchFeatures)
                {
                    html.Append(string.Format(" <span class=\"warning\">{0} Warnings</span>", structuredDataObject2.GoogleValidationWarnings));
                }
                html.Append("</div>");
                html.Append("   </div>");
                html.Append("</div>");
                html.Append("</th>");

                // The @id row is shown only for ids that are present and not marked as
                // automatically assigned.
                if (!structuredDataObject2.AutoEntityId && structuredDataObject2.EntityId.IsNotNullOrEmpty())
                {
                    html.Append("<tr>");
                    html.Append("<th colspan='2'>");
                    html.Append("<p>@id: " + HttpUtility.HtmlEncode(structuredDataObject2.EntityId) + "</p>");
                    html.Append("</th>");
                    html.Append("</tr>");
                }

                html.Append("</thead>");

                // Hiding every body after the first makes the tables act as an accordion that
                // starts with the first entry open.
                html.Append("<tbody");
                if (i > 0)
                {
                    html.Append(" style='display: none;'");
                }
                html.Append(">");

                html.Append("<tr>");
                html.Append("<td class=\"collapsing\">Format</td>");
                html.Append("<td>");
                // Any format other than JSON-LD is labelled Microdata.
                if (structuredDataObject2.Format != VocabularyFormat.JsonLD)
                {
                    html.Append("Microdata");
                }
                else
                {
                    html.Append("JSON-LD");
                }
                html.Append("</td>");
                html.Append("</tr>");
                BuildProperties(structuredDataObject2, html);

                html.Append("</tbody>");

                html.Append("</table>");
            }

            html.Append("</div>");
        }

        static void BuildProperties(StructuredDataObject object2, StringBuilder html, int depth = 0)
        {
            if (object2.Format != VocabularyFormat.JsonLD)
            {
                html.Append("<tr>");
                if (depth == 0)
                {
                    html.Append("<td class=\"collapsing\">");
                }
                else
                {
                    html.Append("<td class=\"collapsing\" style='padding-left:" + (depth * 20).ToString() + "px'>");
                }
                html.Append("type</td>");
                html.Append("<td>");
                html.Append(HttpUtility.HtmlEncode(object2.SchemaType));
                html.Append("</td>");
                html.Append("</tr>");
            }

            if (object2.Properties.Count > 0)
            {
                // If a type or id property was printed above, all properties with those names are
                // skipped in the three groups below so they are not repeated. Only the first
                // @id/itemid is printed, though.
                var atType = object2.Properties.FirstOrDefault(p => p.Name == "@type" || p.Name == "itemtype");
                if (atType != null)
                {
                    foreach (var property in object2.Properties)
                    {
                        if (property.Name == "@type" || property.Name == "itemtype")
                        {
                            AddProperty(html, property, depth, true);
                        }
                    }
                }

                var atId = object2.Properties.FirstOrDefault(p => p.Name == "@id" || p.Name == "itemid");
                if (atId != null)
                {
                    AddProperty(html, atId, depth);
                }

                // Codes below 300 are listed first, so errors appear above the error-free
                // properties.
                foreach (var property in object2.Properties.Where(p => p.Error.HasValue && (int)p.Error.Value < 300)
                                                          .OrderBy(p => p.Error)
                                                          .ThenBy(p => p.Name))
                {
                    if (atType != null && (property.Name == "@type" || property.Name == "itemtype"))
                    {
                        continue;
                    }
                    if (atId != null && (property.Name == "@id" || property.Name == "itemid"))
                    {
                        continue;
                    }
                    AddProperty(html, property, depth);
                }
                // Properties with no error, alphabetical.
                foreach (var property in object2.Properties.Where(p => p.Error.HasValue == false).OrderBy(p => p.Name))
                {
                    if (atType != null && (property.Name == "@type" || property.Name == "itemtype"))
                    {
                        continue;
                    }
                    if (atId != null && (property.Name == "@id" || property.Name == "itemid"))
                    {
                        continue;
                    }
                    AddProperty(html, property, depth);
                }
                // Codes of 300 or more come last, below the error-free properties.
                foreach (var property in object2.Properties.Where(p => p.Error.HasValue && (int)p.Error >= 300)
                                                          .OrderBy(p => p.Error)
                                                          .ThenBy(p => p.Name))
                {
                    if (atType != null && (property.Name == "@type" || property.Name == "itemtype"))
                    {
                        continue;
                    }
                    if (atId != null && (property.Name == "@id" || property.Name == "itemid"))
                    {
                        continue;
                    }
                    AddProperty(html, property, depth);
                }
            }
        }

        /// <summary>
        /// Writes one property row. A plain value ends the row. A property holding a nested object
        /// gets a row with only its error, if any, followed by the nested object's own rows at
        /// depth + 1, all in the same table. BuildProperties and AddProperty thus recurse once per
        /// nesting level.
        /// </summary>
        static void AddProperty(StringBuilder html, StructuredDataProperty property, int depth, bool isType = false)
        {
            html.Append("<tr>");
            if (depth == 0)
            {
                html.Append("<td class=\"collapsing\">");
            }
            else
            {
                html.Append("<td class=\"collapsing\" style='padding-left:" + (depth * 20).ToString() + "px'>");
            }
            html.Append(HttpUtility.HtmlEncode(property.Name));
            html.Append("</td>");
            // Leaf case: the value is shown, then any error message in the same cell.
            if (property.Object == null)
            {
                html.Append("<td class=\"data\">");
                if (property.Value != null)
                {
                    if (isType)
                    {
                        var typeValue = property.Value.ToString();
                        html.Append(string.Format("<a onclick=\"openExternalUrl('https://schema.org/{0}')\">{1}</a>", HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(typeValue)), HttpUtility.HtmlEncode(typeValue)));
                    }
                    else
                    {
                        html.Append(HttpUtility.HtmlEncode(property.Value));
                    }
                    html.Append("&nbsp;");
                }

                if (property.Error.HasValue)
                {
                    PrintError(html, property, property.Error.Value);
                }
                html.Append("</td>");
                html.Append("</tr>");

                return;
            }

            html.Append("<td class=\"data\">");
            // A nested object's own row carries its error, or a non-breaking space to keep the
            // cell from collapsing.
            if (property.Error.HasValue)
            {
                PrintError(html, property, property.Error.Value);
            }
            else
            {
                html.Append("&nbsp;");
            }
            html.Append("</td>");
            html.Append("</tr>");

            // recursion
            BuildProperties(property.Object, html, depth + 1);

        }

        /// <summary>
        /// Styles the message by numeric code. Codes above 300 are warnings with the Google icon,
        /// codes 201-300 are errors with the Google icon, and codes up to 200 are errors with the
        /// HTML5 icon. For example, 250 gives a red Google error. The message text is the enum's
        /// description; hints follow if the property name is known to the schema repository.
        /// </summary>
        static void PrintError(StringBuilder html, StructuredDataProperty property, ErrorType error)
        {
            var errorCode = (int)error;

            if (errorCode > 300)
            {
                html.Append("<span class='warning'><i class=\"google icon\"></i> ");
            }
            else if (errorCode > 200)
            {
                html.Append("<span class='error'><i class=\"google icon\"></i> ");
            }
            else
            {
                html.Append("<span class='error'><i class=\"html5 icon\"></i> ");
            }

            html.Append(error.DescriptionAttr());

            // Looked up by property name only. With no match, just the bare description is
            // printed.
            var schemaProperty = Dalrotix.StructuredData.Schema.SchemaRepository.GetProperty(property.Name);
            if (schemaProperty != null)
            {
                if (error == ErrorType.SupercededProperty)
                {
                    // LocalPath with its leading slash trimmed gives the bare schema.org name,
                    // e.g. "/Text" becomes "Text".
                    var value = schemaProperty.SupercededBy.LocalPath.TrimStart('/');
                    html.Append(". Property name should be changed to <a class=\"external-link\" data-link-url=\"https://schema.org/" + value + "\">" + value + "</a>.");
                }
                else if (error == ErrorType.IncorrectEnumeration)
                {
                    // The link points to the first range type's page as the list of accepted
                    // enumeration values.
                    var value = schemaProperty.RangeIncludes.First().LocalPath.TrimStart('/');
                    html.Append(". Must be one of the accepted <a class=\"external-link\" data-link-url=\"https://schema.org/" + value + "#enumbers\">" + value + "</a> values.");
                }
                else if (error == ErrorType.IncorrectCountyCode)
                {
                    html.Append(". Must be a two letter <a class=\"external-link\" data-link-url=\"https://en.wikipedia.org/wiki/ISO_3166-1\">ISO 3166-1 alpha-2</a> code.");
                }
                else if (error == ErrorType.FieldMissingValue ||
                    error == ErrorType.InvalidDataType ||
                    error == ErrorType.InvalidRangeInclude ||
                    error == ErrorType.RecommendedProperty ||
                    error == ErrorType.RequiredProperty)
                {
                    // Lists every type in the property's range as a schema.org link, separated by
                    // commas.
                    html.Append(". Must be a one of these data types: ");
                    var dataTypes = new List<string>();
                    foreach (var dataType in schemaProperty.RangeIncludes)
                    {
                        var value = dataType.LocalPath.TrimStart('/');
                        dataTypes.Add("<a class=\"external-link\" data-link-url=\"https://schema.org/" + value + "\">" + value + "</a>");
                    }
                    html.Append(string.Join(", ", dataTypes));
                }
            }

            html.Append("</span>");
        }

        #endregion Private Static Functions
    }
}
