/*
 * Renders a crawl's breadcrumb tree as nested HTML lists of checkboxes. FetchInitialBreadcrumbs
 * loads every breadcrumb, starts from depth 1 and nests children found in that full list.
 * FetchChildrenBreadcrumbs renders only the rows returned for one filter and depth and passes no
 * full list, so nodes with deeper levels are marked for lazy loading. Both first open the crawl's
 * process session, then share WriteInitialBreadCrumbs and the recursive WriteChildrenBreadcrumbs.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.Breadcrumbs;
using Dalrotix.Core.Breadcrumbs.Queries;
using Dalrotix.Core.Breadcrumbs.Requests;
using Dalrotix.Core.WebsiteAuditor.Models.Requests;

namespace Dalrotix.Core.Api.Internal;

public sealed class BreadcrumbsController : BaseController
{
    [HttpPost]
    public IActionResult FetchChildrenBreadcrumbs([FromBody] BreadcrumbRequest request)
    {
        // Opens the process session that the following query uses.
        GetWebsiteAuditCrawlAndCreateDatabaseSession(request.WebsiteAuditCrawlId);

        var breadcrumbs = ProcessDatabaseSession.Query(new FetchChrildrenBreadcrumbsQuery(request.Filter, request.Depth));
        var html = new StringBuilder();
        // No full list is passed, so the child lookup in WriteChildrenBreadcrumbs finds nothing
        // and each node renders as a leaf or as a not-yet-loaded caret.
        WriteInitialBreadCrumbs(breadcrumbs, null, html);

        return HtmlResult(html.ToString());
    }

    [HttpPost]
    public IActionResult FetchInitialBreadcrumbs([FromBody] WebsiteAuditCrawlRequest websiteAuditCrawlRequest)
    {
        GetWebsiteAuditCrawlAndCreateDatabaseSession(websiteAuditCrawlRequest.WebsiteAuditCrawlId);
        var breadcrumbs = ProcessDatabaseSession.Query(new FetchInitialBreadcrumbsQuery());

        // Only depth-1 rows start the tree; the full list is passed along so deeper levels are
        // nested in this same response.
        var breadcrumbLevelOne = breadcrumbs.Where(b => b.Depth == 1);
        var html = new StringBuilder();
        WriteInitialBreadCrumbs(breadcrumbLevelOne, breadcrumbs, html);

        return HtmlResult(html.ToString());
    }

    /// <summary>
    /// Wraps the given rows in an expanded list, largest Count first. Rows with a positive Count go
    /// through WriteChildrenBreadcrumbs at their depth + 1; rows with Count 0 render as a plain
    /// leaf with no data-filter, so they cannot be expanded.
    /// </summary>
    private static void WriteInitialBreadCrumbs(IEnumerable<Breadcrumb> currentBreadcrumbs, IEnumerable<Breadcrumb> allBreadcrumbs, StringBuilder html)
    {
        html.Append("<ul class='nested active'>");
        foreach (var breadcrumb in currentBreadcrumbs.OrderByDescending(b => b.Count))
        {
            html.Append("<li>");
            if (breadcrumb.Count > 0)
            {
                WriteChildrenBreadcrumbs(breadcrumb, html, allBreadcrumbs, breadcrumb.Depth + 1);
            }
            else
            {
                html.Append(CultureInfo.InvariantCulture, $"<div class='no-caret' data-loaded='true' data-depth='{breadcrumb.Depth}'>");
                // Filter and Name are HTML-encoded because they land in attributes and label text;
                // counts and depths are numbers.
                html.Append($"<div class='ui checkbox'><input type='checkbox' value='{WebUtility.HtmlEncode(breadcrumb.Filter)}'>");
                html.Append(CultureInfo.InvariantCulture, $"<label>{WebUtility.HtmlEncode(breadcrumb.Name)} ({breadcrumb.Count})</label>");
                html.Append("</div>");
                html.Append("</div>");
            }

            html.Append("</li>");
        }

        html.Append("</ul>");
    }

    /// <summary>
    /// Children are rows whose Filter starts with the parent's Filter plus a slash, ignoring case,
    /// and whose Depth equals depth. For example, parent /blog at depth 1 matches /blog/news at
    /// depth 2 but not /blog/news/a at depth 3.
    /// </summary>
    private static void WriteChildrenBreadcrumbs(Breadcrumb parent, StringBuilder html, IEnumerable<Breadcrumb> breadcrumbs, int depth)
    {
        var chldrenBreadcrumbs = breadcrumbs?
            .Where(b => b.Filter.StartsWith($"{parent.Filter}/", StringComparison.OrdinalIgnoreCase) && b.Depth == depth)
            .OrderByDescending(b => b.Count);

        // With no children in hand, a caret with data-loaded='false' and the parent's filter is
        // written only when the row has both children and grandchildren, marking it for a later
        // fetch; otherwise it renders as a leaf.
        if (!chldrenBreadcrumbs.HasItems())
        {
            if (parent.HasChildren && parent.HasGrandChildren)
            {
                html.Append(CultureInfo.InvariantCulture, $"<div class='caret' data-filter='{WebUtility.HtmlEncode(parent.Filter)}' data-loaded='false' data-depth='{parent.Depth}'>");
            }
            else
            {
                html.Append(CultureInfo.InvariantCulture, $"<div class='no-caret' data-filter='{WebUtility.HtmlEncode(parent.Filter)}' data-depth='{parent.Depth}'>");
            }

            html.Append($"<div class='ui checkbox'><input type='checkbox' value='{WebUtility.HtmlEncode(parent.Filter)}'>");
            html.Append(CultureInfo.InvariantCulture, $"<label>{WebUtility.HtmlEncode(parent.Name)} ({parent.Count})</label>");
            html.Append("</div>");
            html.Append("</div>");
            return;
        }

        // When children are present, depth-1 nodes get no caret and deeper nodes get an
        // already-loaded caret.
        if (parent.Depth > 1)
        {
            html.Append(CultureInfo.InvariantCulture, $"<div class='caret' data-loaded='true' data-depth='{parent.Depth}'>");
        }
        else
        {
            html.Append(CultureInfo.InvariantCulture, $"<div class='no-caret' data-loaded='true' data-depth='{parent.Depth}'>");
        }

        html.Append($"<div class='ui checkbox'><input type='checkbox' value='{WebUtility.HtmlEncode(parent.Filter)}'>");
        html.Append(CultureInfo.InvariantCulture, $"<label>{WebUtility.HtmlEncode(parent.Name)} ({parent.Count})</label>");
        html.Append("</div>");
        html.Append("</div>");

        html.Append("<ul class='nested");
        // Only the list under a depth-1 parent starts expanded; deeper lists start collapsed.
        if (parent.Depth < 2)
        {
            html.Append(" active");
        }

        html.Append("'>");
        foreach (var child in chldrenBreadcrumbs.OrderByDescending(b => b.Count))
        {
            html.Append("<li>");
            if (child.Count > 0)
            {
                // Recurses with depth + 1 so the next level's rows are matched against the same
                // full list.
                WriteChildrenBreadcrumbs(child, html, breadcrumbs, depth + 1);
            }
            else
            {
                html.Append(CultureInfo.InvariantCulture, $"<div class='no-caret' data-loaded='true' data-depth='{child.Depth}'>");
                html.Append($"<div class='ui checkbox'><input type='checkbox' value='{WebUtility.HtmlEncode(child.Filter)}'>");
                html.Append(CultureInfo.InvariantCulture, $"<label>{WebUtility.HtmlEncode(child.Name)} ({child.Count})</label>");
                html.Append("</div>");
                html.Append("</div>");
            }

            html.Append("</li>");
        }

        html.Append("</ul>");
    }
}
