using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Accessibility.Rules;

/// Mirrors axe-core's td-headers-attr WCAG 1.3.1 failure criterion: a data cell's
/// `headers` attribute must name the id of a header cell in the same table, and a
/// cell must never name itself. The table holding such a cell is reported.
internal sealed class TdHeadersAttrRule : IAccessibilityRule
{
    public string Id => "td-headers-attr";

    public IReadOnlyCollection<string> Tags => new[]
    {
        "cat.tables", "wcag2a", "wcag131", "section508", "section508.22.g", "TTv5", "TT14.b", "EN-301-549", "EN-9.1.3.1"
    };

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, System.Threading.CancellationToken cancellationToken) =>
        snapshot.Descendants(cancellationToken)
            .Where(n => n.IsElementNamed("table") && Applies(n) && SnapshotVisibility.IsVisibleToScreenReaders(n))
            .Where(table => HasBrokenHeaders(table, cancellationToken))
            .ToList();

    // a table counts with no role or as a table, grid or treegrid - and a presentational one
    // still when something in it is screen-reader visible although that role says it
    // is present to none (role conflict resolution)
    private static bool Applies(SnapshotNode table)
    {
        return RuleSupport.ConcreteRole(table) switch
        {
            null or "table" or "grid" or "treegrid" => true,
            "none" or "presentation" => RuleSupport.HasPresentationalConflict(table),
            _ => false,
        };
    }

    private static bool HasBrokenHeaders(SnapshotNode table, System.Threading.CancellationToken cancellationToken)
    {
        var cells = OwnCells(table, cancellationToken);
        // Header ids come only from this table's own cells, so an id in a nested table or
        // elsewhere on the page does not satisfy headers.
        var ids = cells.Select(c => c.Attr("id")).OfType<string>().ToHashSet(StringComparer.Ordinal);

        foreach (var cell in cells)
        {
            if (RuleSupport.IsBlank(cell.Attr("headers")) ||
                !SnapshotVisibility.IsVisibleToScreenReaders(cell))
            {
                continue;
            }

            // validity is about naming something, not about reading it aloud, so an
            // id here counts whether or not that id element is screen-reader visible
            var own = cell.Attr("id");
            foreach (var named in cell.Attr("headers")!.Split((char[]?) null, StringSplitOptions.RemoveEmptyEntries))
            {
                // One unknown or self-referencing id is enough to report the whole table, so the
                // scan stops at the first one.
                if (!ids.Contains(named) || string.Equals(named, own, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // the table's cells in its own surface: a same-document descendant of the table whose
    // nearest enclosing table is that table, not a nested one inside a cell
    private static List<SnapshotNode> OwnCells(SnapshotNode table, System.Threading.CancellationToken cancellationToken) =>
        RuleSupport.DescendantsInDocument(table, cancellationToken)
            .Where(n => (n.IsElementNamed("th") || n.IsElementNamed("td")) &&
                        NearestTable(n) is { } nearest && nearest.Equals(table))
            .ToList();

    private static SnapshotNode? NearestTable(SnapshotNode cell)
    {
        SnapshotNode? node = cell.Parent;
        // The walk stays inside the cell's document, so a table in a frame is never owned by a
        // table in the parent page.
        while (node is { } current && current.DocumentIndex == cell.DocumentIndex)
        {
            if (current.IsElementNamed("table"))
            {
                return current;
            }

            node = current.Parent;
        }

        return null;
    }
}
