/*
 * Limits findings to one subtree: a null context id means the whole page, otherwise Contains walks
 * a node's parent chain looking for that backend node id.
 */
namespace Dalrotix.Core.Accessibility;

internal sealed class AccessibilityScope
{
    public static readonly AccessibilityScope WholePage = new(null);

    private readonly int? _context;

    public AccessibilityScope(int? context) => _context = context;

    public bool IsWholePage => _context is null;

    public bool Contains(SnapshotNode node)
    {
        if (_context is not { } context)
        {
            return true;
        }

        SnapshotNode? candidate = node;
        while (candidate is { } c)
        {
            // The starting node itself counts, so the context element is inside its own scope.
            if (c.BackendNodeId == context)
            {
                return true;
            }

            candidate = c.Parent;
        }

        return false;
    }
}
