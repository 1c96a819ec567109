using System.Collections.Concurrent;
using Dalrotix.HtmlParser.Abstractions;
using Serilog;

namespace Dalrotix.Core.HtmlTemplates.Classifiers;

public abstract class BaseClassifier : IClassifier
{
    private readonly bool _hasHomeAlreadyBeenFound;

    /// <summary>
    /// Tracks which templates that have already been classified as true for a specific selector,
    /// helps speed up the process by instantly checking if this selector has been checked before
    /// </summary>
    public ConcurrentDictionary<string, string> SavedClassifier { get; } = new(StringComparer.Ordinal);

    protected BaseClassifier(string name)
    {
        Name = name;
    }

    public abstract string Classify(Uri uri, IQueryableHtmlDocument dom);

    public string Name { get; }

    /// <summary>
    /// Always returns false once _hasHomeAlreadyBeenFound is set. Otherwise a root path, with or
    /// without a query string, counts as home before any selectors are checked.
    /// </summary>
    protected bool IsHome(Uri uri, IQueryableHtmlDocument dom, string[] homeSelectors)
    {
        if (_hasHomeAlreadyBeenFound)
        {
            return false;
        }

        if (string.Equals(uri.PathAndQuery, "/", StringComparison.Ordinal) ||
            uri.PathAndQuery.StartsWith("/?", StringComparison.Ordinal))
        {
            return true;
        }

        return IsTemplateByDomSelector("Homepage", homeSelectors, dom);
    }

    protected bool IsTemplateByDomSelector(
        string name,
        string[] selectors,
        IQueryableHtmlDocument dom)
    {
        // Tries the selector that matched last time for this name first. A miss falls through to
        // the other selectors.
        if (SavedClassifier.TryGetValue(name, out var value))
        {
            try
            {
                if (dom.QuerySelector(value) != null)
                {
                    return true;
                }
            }
            catch
            {
                // Moved on, gonna check other selectors which match too
            }
        }

        foreach (var matchSelector in selectors)
        {
            try
            {
                // Selectors that throw when parsed are skipped, so one bad user selector does not
                // stop the others from being tried.
                if (dom.QuerySelector(matchSelector) == null)
                {
                    continue;
                }

                // The first selector that matches is cached per name; TryAdd keeps the earliest
                // winner when calls run concurrently.
                SavedClassifier.TryAdd(name, matchSelector);
                return true;
            }
            catch (Exception)
            {
                // skip invalid selectors
            }
        }

        return false;
    }
}
