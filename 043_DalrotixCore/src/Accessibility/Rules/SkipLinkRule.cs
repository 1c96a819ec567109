using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Accessibility.Rules;

/// Mirrors axe-core's skip-link rule: a same-page link at the start of a document that
/// is hidden until it receives focus (a position and size that put it off screen) must
/// point at an id or name that exists in that document.
internal sealed class SkipLinkRule : IAccessibilityRule
{
    public string Id => "skip-link";

    public IReadOnlyCollection<string> Tags => new[] {"cat.keyboard", "best-practice"};

    public SnapshotNeeds Needs => SnapshotNeeds.Bounds;

    public IReadOnlyCollection<string> ComputedStyles => SnapshotVisibility.Styles;

    public IEnumerable<SnapshotNode> Evaluate(AccessibilitySnapshot snapshot, System.Threading.CancellationToken cancellationToken)
    {
        var violations = new List<SnapshotNode>();

        // Each document, including frames, is checked on its own, because a fragment only resolves
        // against ids in the same document.
        foreach (var document in snapshot.Descendants(cancellationToken).Where(n => n.IsDocument))
        {
            var elements = RuleSupport.DescendantsInDocument(document, cancellationToken)
                .Where(n => n.IsElement)
                .ToList();

            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in elements)
            {
                // A fragment may target either an id or a named anchor, so both go into one set.
                if (element.Attr("id") is { Length: > 0 } id)
                {
                    ids.Add(id);
                }

                if (element.Attr("name") is { Length: > 0 } name)
                {
                    ids.Add(name);
                }
            }

            var (pageUrl, linkBase) = Urls(snapshot, document, elements);

            foreach (var link in elements)
            {
                if (!link.IsElementNamed("a") || link.Attr("href") is not { } href)
                {
                    continue;
                }

                // "/#x" and "#x" both give the target x; "#" alone and hashbang or "#/" router
                // links are not skip links.
                var resolved = href.StartsWith("/#", StringComparison.Ordinal)
                    ? href[2..]
                    : href.StartsWith("#", StringComparison.Ordinal) && href != "#" &&
                      (href.Length < 2 || (href[1] != '!' && href[1] != '/'))
                        ? href[1..]
                        : null;

                // A bare "#" and router links begin with "#", so they end the run instead of being
                // skipped over.
                if (resolved is null)
                {
                    // the first link that is no skip link ends the run of skip links,
                    // unless it only runs script or leads back to this same page
                    if (!href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) &&
                        (href.Length == 0 || href.StartsWith("#", StringComparison.Ordinal) ||
                         !IsSamePage(pageUrl, linkBase, href)))
                    {
                        // Only links in document order up to this point are checked, so skip links
                        // must come before any ordinary link.
                        break;
                    }

                    continue;
                }

                if (IsHiddenUntilFocused(link) && SnapshotVisibility.IsVisibleToScreenReaders(link) &&
                    !ids.Contains(Uri.UnescapeDataString(resolved)))
                {
                    violations.Add(link);
                }
            }
        }

        return violations;
    }

    // the page's own URL, and the base its hrefs resolve against
    private static (Uri? Page, Uri? LinkBase) Urls(
        AccessibilitySnapshot snapshot, SnapshotNode document, List<SnapshotNode> elements)
    {
        // Without an absolute page URL no link can be proved same-page, and (null, null) makes
        // IsSamePage false.
        if (!Uri.TryCreate(snapshot.String(snapshot.Document(document.DocumentIndex).DocumentUrl),
            UriKind.Absolute, out var page))
        {
            return (null, null);
        }

        foreach (var element in elements)
        {
            if (element.IsElementNamed("base") && element.Attr("href") is { } baseHref)
            {
                // Only the first base element counts; an unparsable base href falls back to the
                // page URL.
                return (page, Uri.TryCreate(page, baseHref, out var baseUrl) ? baseUrl : page);
            }
        }

        return (page, page);
    }

    // compared by scheme, host, port and path, without query or fragment
    private static bool IsSamePage(Uri? page, Uri? linkBase, string href)
    {
        return page is not null && linkBase is not null && Uri.TryCreate(linkBase, href, out var target) &&
               string.Equals(
                   target.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped),
                   page.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.UriEscaped),
                   StringComparison.Ordinal);
    }

    private static bool IsHiddenUntilFocused(SnapshotNode link)
    {
        if (SnapshotVisibility.IsHiddenForEveryone(link) || link.Layout is not SnapshotLayout layout)
        {
            return false;
        }

        var bounds = layout.Bounds;
        if (bounds.Length != 4)
        {
            return false;
        }

        // Hidden means lying fully above or left of the viewport, e.g. x -200 with width 150 ends
        // at -50.
        return bounds[0] + bounds[2] <= 0 || bounds[1] + bounds[3] <= 0;
    }
}
