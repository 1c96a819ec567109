/*
 * Builds the query-builder filter list for the structured data explorer. It always includes a URL
 * group, plus either an object group under the sdo alias or a property group under the sdp alias,
 * depending on the explorer type. Every column defined here also counts as selected, so all of
 * them are first added under the "Selected" optgroup. A URL filter is then prepended only if none
 * carries that label, and the group pass adds only columns missing from the selected names. Both
 * helpers walk groups and their sub-groups recursively.
 */
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder
{
    public class StructuredDataQueryBuilderFilters
    {
        public static List<QueryFilter> Build(StructuredDataExplorerType explorerType)
        {
            // The groups are held as ExplorerColumnGroup lists so the same recursive helpers can
            // walk them.
            var queryColumns = new List<ExplorerColumnGroup>();

            var basicGroup = new ExplorerColumnGroup
            {
                Name = "URL",
                Columns = new List<ExplorerColumn>()
            };

            // A string-typed column becomes a text filter; its PropertyName carries the u alias
            // used in the query.
            basicGroup.Columns.Add(new ExplorerColumn
            {
                QueryFilterAttribute = new QueryFilterAttribute(""),
                Type = typeof(string),
                DisplayName = "URL",
                PropertyName = "u.Url"
            });

            queryColumns.Add(basicGroup);

            // Object and Property are exclusive: any explorer type other than Object gets the
            // property columns under the "sdp" alias.
            if (explorerType == StructuredDataExplorerType.Object)
            {
                // Only the Object type gets the sdo object columns; every other explorer type
                // takes the else branch.
                var objectsGroup = new ExplorerColumnGroup
                {
                    Name = "Objects",
                    Columns = new List<ExplorerColumn>()
                };

                objectsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(string),
                    DisplayName = "Schema Type",
                    PropertyName = "sdo.SchemaType"
                });

                objectsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(string),
                    DisplayName = "Search Feature",
                    PropertyName = "sdo.GoogleSearchFeature"
                });

                // An enum-typed column becomes an integer select listing the format members.
                objectsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(Analysers.StructuredData.VocabularyFormat),
                    DisplayName = "Format",
                    PropertyName = "sdo.Format"
                });

                // int columns become number inputs; the three error and warning counts below are
                // filtered that way.
                objectsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(int),
                    DisplayName = "Schema Errors",
                    PropertyName = "sdo.SchemaValidationErrors"
                });

                objectsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(int),
                    DisplayName = "Google Errors",
                    PropertyName = "sdo.GoogleValidationErrors"
                });

                objectsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(int),
                    DisplayName = "Google Warnings",
                    PropertyName = "sdo.GoogleValidationWarnings"
                });
                queryColumns.Add(objectsGroup);
            }
            else
            {
                var fieldsGroup = new ExplorerColumnGroup
                {
                    Name = "Fields",
                    Columns = new List<ExplorerColumn>()
                };

                fieldsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(string),
                    DisplayName = "Schema Type",
                    PropertyName = "sdp.SchemaType"
                });

                fieldsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(string),
                    DisplayName = "Search Feature",
                    PropertyName = "sdp.GoogleSearchFeature"
                });

                fieldsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(string),
                    DisplayName = "Name",
                    PropertyName = "sdp.Name"
                });

                // An object-typed column becomes an "object" text filter, since property values
                // are not tied to one type.
                fieldsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(object),
                    DisplayName = "Value",
                    PropertyName = "sdp.Value"
                });

                // An enum-typed column becomes an integer select of the error type members.
                fieldsGroup.Columns.Add(new ExplorerColumn
                {
                    QueryFilterAttribute = new QueryFilterAttribute(""),
                    Type = typeof(Analysers.StructuredData.Validation.ErrorType),
                    DisplayName = "Error",
                    PropertyName = "sdp.Error"
                });

                queryColumns.Add(fieldsGroup);
            }

            // The filters are appended in order: first the selected columns, then the URL fallback
            // if needed, then the group columns.
            var query = new List<QueryFilter>();

            // Flattening every PropertyName from every group means the "selected" list is every
            // column defined above.
            var columns = queryColumns.SelectMany(c => c.Columns.Select(e => e.PropertyName)).ToList();

            // Load the selected columns in to the query
            AddSelectedColumns(columns, query, queryColumns);

            // The URL column built above is already added under Selected with label "URL", so this
            // insert is skipped in the flow shown and only matters if no filter has that label.
            if (query.All(f => !string.Equals(f.Label, "URL", System.StringComparison.Ordinal)))
            {
                // The fallback column has no query-filter attribute, so its filter gets the
                // default string placeholder.
                var column = new Core.Reports.Column();
                column.DisplayName = "URL";
                column.PropertyName = "u.Url";
                column.Type = typeof(string);
                
                // Inserting at index 0 keeps URL as the first filter.
                query.Insert(0, new QueryFilter(column, "Selected"));
            }



            // Add the groups in to the query
            AddGroups(columns, query, queryColumns);

            // For the Object type the result is URL followed by the six object filters, all under
            // Selected. The group pass adds nothing, because every PropertyName is in columns.
            return query;
        }

        /// <summary>
        /// A column is added under its group's name only if its PropertyName differs from every
        /// entry in columns. An empty entry in columns or an empty PropertyName makes All fail, so
        /// that column is left out.
        /// </summary>
        private static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
        {
            if (null == groups || groups.Count == 0) return;

            foreach (var g in groups)
            {
                // Null or empty columns skip this group's own columns, but the recursion below
                // still visits its sub-groups.
                if (null != columns && columns.Count > 0 && null != g.Columns && g.Columns.Count > 0)
                {
                    foreach (var column in g.Columns)
                    {
                        // Add column if it does not already exist in the selected filters
                        if (columns.All(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && !string.Equals(c, column.PropertyName, System.StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, g.Name));
                        }
                    }
                }

                // Search any sub groups
                AddGroups(columns, filters, g.SubGroups);
            }
        }

        /// <summary>
        /// Adds, under "Selected", each column whose PropertyName appears in columns, in
        /// group-then-column order rather than the order of columns. No existing filter is checked,
        /// so a PropertyName defined in two groups yields two filters.
        /// </summary>
        private static void AddSelectedColumns(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
        {
            // Returning early here also skips sub-groups, unlike AddGroups, which always recurses.
            if (null == columns || columns.Count == 0 || null == groups || groups.Count == 0) return;

            foreach (var g in groups)
            {
                if (null != g.Columns && g.Columns.Count > 0)
                {
                    foreach (var column in g.Columns)
                    {
                        // Add column if it does not already exist in the selected filters
                        if (columns.Any(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && string.Equals(c, column.PropertyName, System.StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, "Selected"));
                        }
                    }
                }

                // Search any sub groups
                AddSelectedColumns(columns, filters, g.SubGroups);
            }
        }
    }
}
