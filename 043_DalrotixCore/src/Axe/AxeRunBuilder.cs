/*
 * Builds, from an AxeSettings object, the JavaScript source of a single axe.run call for
 * evaluation in a browser page. Build appends the analysis context, then a tag list derived from
 * the chosen standard, optional include and exclude values, fixed reporter and result options,
 * boolean flags and the color-contrast rule toggle. It finishes by chaining a .then projection
 * onto the call, and ReturnAllData picks which of the two projection constants is used.
 */
using System.Text;
using Dalrotix.Common.Extensions;
using Dalrotix.WebsiteAuditor.Contracts.Configuration;

namespace Dalrotix.Core.Axe;

public static class AxeRunBuilder
{
    /// <summary>
    /// Keeps only each violation's id, so the resolved object stays small.
    /// </summary>
    internal const string ProjectIdsOnly =
        ".then(r => ({ violations: r.violations.map(v => ({ id: v.id })) }))";

    /// <summary>
    /// Copies the listed violation fields and, for each node, only html and target, so plain values
    /// come back rather than the full axe result objects.
    /// </summary>
    internal const string ProjectAllData =
        ".then(r => ({ violations: r.violations.map(v => ({ id: v.id, description: v.description, impact: v.impact, help: v.help, helpUrl: v.helpUrl, tags: v.tags, nodes: v.nodes.map(n => ({ html: n.html, target: n.target })) })) }))";

    public static string Build(AxeSettings settings)
    {
        var sb = new StringBuilder();

        sb.Append("axe.run(");

        if (settings.ContextCssSelector.IsNotNullOrEmpty())
        {
            sb.Append("document.querySelector('");
            // The selector sits inside a single-quoted JavaScript string, so backslashes are
            // doubled before quotes are escaped; in the reverse order the backslash added for each
            // quote would be doubled too. Example: a'b becomes a\'b.
            sb.Append(settings.ContextCssSelector.Replace("\\", "\\\\").Replace("'", "\\'"));
            sb.Append("')");
        }
        else
        {
            // Without a context selector the whole document is analysed.
            sb.Append("window.document");
        }

        sb.Append(", {");

        // 'runOnly' override accessibility standard if checked
        sb.Append("runOnly: { type: 'tag', values: [");
        // Each standard expands to its own tag plus the lower levels and earlier versions, e.g.
        // wcag21aa gives wcag2a, wcag2aa, wcag21a and wcag21aa. Any value not listed falls back to
        // wcag2a alone.
        switch (settings.Standard)
        {
            case AxeTag.wcag2aa:
                sb.Append("'wcag2a', 'wcag2aa'");
                break;
            case AxeTag.wcag2aaa:
                sb.Append("'wcag2a', 'wcag2aa', 'wcag2aaa'");
                break;
            case AxeTag.wcag21a:
                sb.Append("'wcag2a', 'wcag21a'");
                break;
            case AxeTag.wcag21aa:
                sb.Append("'wcag2a', 'wcag2aa', 'wcag21a', 'wcag21aa'");
                break;
            case AxeTag.wcag21aaa:
                sb.Append("'wcag2a', 'wcag2aa', 'wcag2aaa', 'wcag21a', 'wcag21aa', 'wcag21aaa'");
                break;
            case AxeTag.wcag22a:
                sb.Append("'wcag2a', 'wcag21a', 'wcag22a'");
                break;
            case AxeTag.wcag22aa:
                sb.Append("'wcag2a', 'wcag2aa', 'wcag21a', 'wcag21aa', 'wcag22a', 'wcag22aa'");
                break;
            case AxeTag.wcag22aaa:
                sb.Append("'wcag2a', 'wcag2aa', 'wcag2aaa', 'wcag21a', 'wcag21aa', 'wcag21aaa', 'wcag22a', 'wcag22aa', 'wcag22aaa'");
                break;
            default:
                sb.Append("'wcag2a'");
                break;
        }

        if (settings.BestPractices)
        {
            // The leading comma is needed because this tag follows the last standard tag inside
            // the same array.
            sb.Append(",'best-practice'");
        }

        sb.Append("] },");

        if (settings.IncludeCssSelector.IsNotNullOrEmpty())
        {
            sb.Append("include : ");
            // Include and exclude values are inserted unquoted as raw JavaScript, so they must
            // already be valid expressions.
            sb.Append(settings.IncludeCssSelector);
            sb.Append(',');
        }

        if (settings.ExcludeCssSelector.IsNotNullOrEmpty())
        {
            sb.Append("exclude : ");
            sb.Append(settings.ExcludeCssSelector);
            sb.Append(',');
        }

        // Always use `no-passes` reporter - we are not interested in passes
        sb.Append("reporter : 'no-passes',");

        // Always return `violations` even if it is empty/blank, but exclude everything else
        sb.Append("resultTypes: { type: 'tag', values: ['violations'] },");
        sb.Append("preload:false,");

        sb.Append("selectors:");
        // bool.ToString yields "True" or "False"; lowercasing turns these into the JavaScript
        // literals true and false.
        sb.Append(settings.Selectors.ToString().ToLower());
        sb.Append(',');
        sb.Append("ancestry:");
        sb.Append(settings.Ancestry.ToString().ToLower());
        sb.Append(',');
        sb.Append("xpath:");
        sb.Append(settings.Xpath.ToString().ToLower());
        sb.Append(',');
        sb.Append("absolutePaths:");
        sb.Append(settings.AbsolutePaths.ToString().ToLower());
        sb.Append(',');
        sb.Append("iframes:");
        sb.Append(settings.Iframes.ToString().ToLower());
        sb.Append(',');
        sb.Append("elementRef:");
        sb.Append(settings.ElementRef.ToString().ToLower());
        sb.Append(',');
        sb.Append("frameWaitTime:");
        sb.Append(settings.FrameWaitTime);
        sb.Append(',');

        // Set rules individually
        sb.Append("rules: {");

        sb.Append("'color-contrast': { enabled: ");
        sb.Append(settings.ColorContrast.ToString().ToLower());
        sb.Append(" },");

        // Each option ends with a comma, which JavaScript object literals accept before a closing
        // brace.
        sb.Append('}');

        sb.Append("})");
        // The projection is applied to the promise axe.run returns, so the whole expression
        // resolves to the trimmed object.
        sb.Append(settings.ReturnAllData ? ProjectAllData : ProjectIdsOnly);

        return sb.ToString();
    }
}
