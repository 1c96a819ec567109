/*
 * Reads Open Graph meta tags from a document's head into an OpenGraph object, which SocialChecks
 * then evaluates. Each property is matched by a case-insensitive selector on the property
 * attribute, and the first match supplies the value. For title, image, url, description, audio and
 * video, the number of matches is also stored as a count so repeated tags can be reported. Site
 * name, type and locale keep only the first value, and locale alternates are only counted. A
 * separate pass over every og:-prefixed tag sets AnyContent.
 */
using Dalrotix.HtmlParser.Abstractions;

namespace Dalrotix.Core.WebsiteAuditor.Social;
/// <summary>
/// Extracts top-level Open Graph tags from a page head.
/// </summary>
public class OpenGraphScraper
{
    /// <summary>
    /// Scrapes Open Graph properties from the document head.
    /// </summary>
    /// <param name="document">The queryable HTML document.</param>
    /// <returns>The extracted Open Graph object, including duplicate counts and raw content presence.</returns>
    public static OpenGraph Scraper(IQueryableHtmlDocument document)
    {
        // A null or empty document gets this default object back, so callers receive an instance
        // on every path.
        var openGraph = new OpenGraph();

        if (document is null || document.Length == 0)
        {
            return openGraph;
        }

        // The trailing i flag makes the value match case-insensitive, so OG:TITLE also matches.
        // The exact-match form excludes structured properties such as og:image:width.
        var query = document.QuerySelectorAll("head meta[property='og:site_name' i]");
        if (query.Length > 0)
        {
            openGraph.SiteName = query[0].GetAttribute("content");
        }

        query = document.QuerySelectorAll("head meta[property='og:title' i]");
        if (query.Length > 0)
        {
            openGraph.Title = query[0].GetAttribute("content");
        }
        openGraph.Titles = query.Length;

        query = document.QuerySelectorAll("head meta[property='og:type' i]");
        if (query.Length > 0)
        {
            openGraph.Type = query[0].GetAttribute("content");
        }

        query = document.QuerySelectorAll("head meta[property='og:image' i]");
        if (query.Length > 0)
        {
            openGraph.Image = query[0].GetAttribute("content");
        }
        openGraph.Images = query.Length;

        query = document.QuerySelectorAll("head meta[property='og:url' i]");
        if (query.Length > 0)
        {
            openGraph.Url = query[0].GetAttribute("content");
        }
        openGraph.Urls = query.Length;

        query = document.QuerySelectorAll("head meta[property='og:description' i]");
        if (query.Length > 0)
        {
            openGraph.Description = query[0].GetAttribute("content");
        }
        openGraph.Descriptions = query.Length;

        // AnyContent stays false when every og: tag has empty or whitespace content, so a page
        // with only blank tags reads as having none. The loop stops at the first tag with real
        // content.
        foreach (var meta in document.QuerySelectorAll("head meta[property^='og:' i]"))
        {
            if (string.IsNullOrWhiteSpace(meta.GetAttribute("content")))
            {
                continue;
            }

            openGraph.AnyContent = true;
            break;
        }

        query = document.QuerySelectorAll("head meta[property='og:locale' i]");
        if (query.Length > 0)
        {
            openGraph.Locale = query[0].GetAttribute("content");
        }
        openGraph.LocaleAlternates = document.QuerySelectorAll("head meta[property='og:locale:alternate' i]").Length;

        query = document.QuerySelectorAll("head meta[property='og:audio' i]");
        if (query.Length > 0)
        {
            openGraph.Audio = query[0].GetAttribute("content");
        }
        openGraph.Audios = query.Length;

        query = document.QuerySelectorAll("head meta[property='og:video' i]");
        if (query.Length > 0)
        {
            openGraph.Video = query[0].GetAttribute("content");
        }
        openGraph.Videos = query.Length;

        return openGraph;
    }
}
