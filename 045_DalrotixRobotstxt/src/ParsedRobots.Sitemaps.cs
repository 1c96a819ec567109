namespace Dalrotix.Robotstxt;

public sealed partial class ParsedRobots
{
    /// <summary>
    /// Takes the Sitemap directives out of the written set: the others keep their order, the
    /// sitemaps become arena ranges in file order.
    /// </summary>
    private static (Directive[] Directives, ArenaRange[] Sitemaps) SplitSitemaps(ReadOnlySpan<Directive> written)
    {
        var sitemapCount = 0;
        foreach (ref readonly var d in written)
        {
            if (d.Kind is DirectiveKind.Sitemap)
            {
                sitemapCount++;
            }
        }

        var directives = new Directive[written.Length - sitemapCount];
        var sitemaps = new ArenaRange[sitemapCount];
        int kept = 0, found = 0;

        foreach (ref readonly var d in written)
        {
            if (d.Kind is DirectiveKind.Sitemap)
            {
                sitemaps[found++] = new ArenaRange(d.Offset, d.Length);
            }
            else
            {
                directives[kept++] = d;
            }
        }

        return (directives, sitemaps);
    }
}
