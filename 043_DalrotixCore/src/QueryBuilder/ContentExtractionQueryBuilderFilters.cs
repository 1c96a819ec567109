/*
 * Builds the ordered filter list for a content-extraction query view from the crawl's internal-URL
 * column groups plus one group of extraction columns. Build first labels each extracted-content
 * summary from the settings' extraction item with the matching key hash. It then turns the
 * summaries into numbered ced columns and puts that group first. AddSelectedColumns gathers the
 * selected columns under the label "Selected", a URL filter is put in front if missing, and
 * AddGroups appends every other column under its group's name. Both walks recurse into subgroups
 * depth-first and share one filter list, skipping any property already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Core.ContentExtraction;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.QueryBuilder;

public class ContentExtractionQueryBuilderFilters
{
    public static List<QueryFilter> Build(
  WebsiteAuditCrawl websiteAuditCrawl,
  List<string>? selectedColumns,
  List<ExtractedContentSummary> extractedContentSummaries)
    {
        // Column groups for internal URLs; the extraction group is inserted ahead of them further
        // down.
        var columns = DataBuilder.ColumnsGroups<UrlResource>(ReportUrlScope.Internal, websiteAuditCrawl);

        var column = new ExplorerColumnGroup
        {
            Name = "Extraction Rules",
            Columns = new List<ExplorerColumn>()
        };

        var extractionItems = websiteAuditCrawl.Settings.ContentExtractionItems;

        // Hashes are generated on every settings item before the lookup below, which compares
        // GeneratedKeyHash with each summary's KeyHash.
        extractionItems.ForEach(item => item.GenerateKeyHash());

        foreach (var result in extractedContentSummaries)
        {
            // When two items share a hash, the first in settings order wins.
            var extractionItem = extractionItems.FirstOrDefault(c => c.GeneratedKeyHash == result.KeyHash);
            // An unmatched summary keeps whatever ColumnHeader it had, and the RemoveAll below
            // drops it when that is null or empty; this also changes the caller's list.
            if (extractionItem is null)
            {
                continue;
            }

            // set the header
            result.ColumnHeader = extractionItem.Name;
            // Format and Operation are copied because GetColumnType reads them to pick the column
            // type.
            result.Format = extractionItem.Format;
            result.Operation = extractionItem.Operation;
        }

        // remove items that mysteriously don't match, otherwise we get columns with no headers!
        extractedContentSummaries.RemoveAll(e => string.IsNullOrEmpty(e.ColumnHeader));

        // The counter is shared by all summaries, so property names run without gaps; e.g.
        // summaries with 2 and 1 columns give "A 1" as ced1.value, "A 2" as ced2.value and "B" as
        // ced3.value.
        var index = 0;

        foreach (var result in extractedContentSummaries)
        {
            var type = GetColumnType(result);

            // A summary whose Columns is zero or less adds nothing and does not advance the index.
            if (result.Columns == 1)
            {
                index++;

                column.Columns.Add(new ExplorerColumn()
                {
                    QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                    Type = type,
                    DisplayName = result.ColumnHeader,
                    PropertyName = $"ced{index}.value",
                });
            }

            if (result.Columns > 1)
            {
                for (var i = 0; i < result.Columns; i++)
                {
                    index++;

                    column.Columns.Add(new ExplorerColumn()
                    {
                        QueryFilterAttribute = new QueryFilterAttribute(string.Empty),
                        Type = type,
                        DisplayName = $"{result.ColumnHeader} {i + 1}",
                        PropertyName = $"ced{index}.value",
                    });

                    // Caps the group at 63 columns; this break can stop partway through a
                    // multi-column summary, and the check after the inner loop then ends the outer
                    // loop as well.
                    if (index == 63)
                    {
                        break;
                    }
                }
            }

            if (index == 63)
            {
                break;
            }
        }

        // Placed first so both walks below visit the extraction columns before the crawl's own
        // groups.
        columns.Insert(0, column);


        var filters = new List<QueryFilter>();

        // Every extraction column is appended to the selection, so all of them end up under
        // "Selected" and AddGroups skips them; a non-null caller list is changed in place.
        var selectedColumnFilters = column.Columns.Select(e => e.PropertyName).ToList();

        if (selectedColumns is null)
        {
            selectedColumns = new List<string>();
        }
        selectedColumns.AddRange(selectedColumnFilters);

        // add selected columns to the top, maintaining original order...
        AddSelectedColumns(selectedColumns, filters, columns);

        // add required defaults to front
        if (filters.All(f => !string.Equals(f.Label, "URL", StringComparison.Ordinal)))
        {
            // Inserted at position 0 so URL leads the list, unless a filter labelled URL was
            // already added.
            filters.Insert(0, new QueryFilter(new Column { DisplayName = "URL", PropertyName = "u.Url", Type = typeof(string) }, "Selected"));
        }

        // Runs after the selected walk so the Id check keeps those columns from appearing twice;
        // the remaining columns are labelled with their group's name.
        AddGroups(selectedColumns, filters, columns);

        return filters;
    }

    /// <summary>
    /// Adds each column whose PropertyName is absent from columns, recursing into SubGroups
    /// depth-first. An empty columns list matches every column, while any null or empty entry in
    /// it, or an empty PropertyName, makes the All test fail, so that column is skipped.
    /// </summary>
    private static void AddGroups(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (groups is null || groups.Count == 0)
        {
            return;
        }

        foreach (var reportGroup in groups)
        {
            if (columns is not null && reportGroup.Columns is not null && reportGroup.Columns.Count > 0)
            {
                foreach (var column in reportGroup.Columns)
                {
                    if (columns.All(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && !string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        if (filters.All(f => !string.Equals(f.Id, column.PropertyName, StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, reportGroup.Name));
                        }
                    }
                }
            }

            AddGroups(columns, filters, reportGroup.SubGroups);
        }
    }

    /// <summary>
    /// The counting operations Count, Check, WordCount and Length give int whatever the format; any
    /// other operation maps Text to string, Number to int, Decimal to decimal and every other
    /// format to string.
    /// </summary>
    internal static Type GetColumnType(ExtractedContentSummary summary) => summary.Operation switch
    {
        ContentExtractionOperation.Count => typeof(int),

        ContentExtractionOperation.Check => typeof(int),

        ContentExtractionOperation.WordCount => typeof(int),

        ContentExtractionOperation.Length => typeof(int),

        _ => summary.Format switch
        {

            ContentExtractionFormat.Text => typeof(string),

            ContentExtractionFormat.Number => typeof(int),

            ContentExtractionFormat.Decimal => typeof(decimal),

            _ => typeof(string)
        }
    };

    /// <summary>
    /// Adds a "Selected" filter for each column whose PropertyName appears in columns, walking
    /// groups and SubGroups depth-first, so filters follow group and column order rather than the
    /// order of the selection list. It returns at once when either list is null or empty.
    /// </summary>
    private static void AddSelectedColumns(List<string> columns, List<QueryFilter> filters, List<ExplorerColumnGroup> groups)
    {
        if (columns is null || columns.Count == 0 || groups is null || groups.Count == 0)
        {
            return;
        }

        foreach (var reportGroup in groups)
        {
            if (reportGroup.Columns is not null && reportGroup.Columns.Count > 0)
            {
                foreach (var column in reportGroup.Columns)
                {
                    if (columns.Any(c => !string.IsNullOrEmpty(c) && !string.IsNullOrEmpty(column.PropertyName) && string.Equals(c, column.PropertyName, StringComparison.Ordinal)))
                    {
                        if (filters.All(f => !string.Equals(f.Id, column.PropertyName, StringComparison.Ordinal)))
                        {
                            filters.Add(new QueryFilter(column, "Selected"));
                        }
                    }
                }
            }

            AddSelectedColumns(columns, filters, reportGroup.SubGroups);
        }
    }
}
