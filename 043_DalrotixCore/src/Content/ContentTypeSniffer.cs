/*
 * Maps an HTTP Content-Type header value to a coarse ContentType category by searching for
 * keywords anywhere in the lowercased header. The checks run in a fixed order and the first match
 * wins, so a header containing several keywords gets the category of the earliest one. A null or
 * empty header, or one that matches none of the keywords, yields Unknown.
 */
using System;

namespace Dalrotix.Core.Content
{
    internal class ContentTypeSniffer
    {
        public static ContentType Sniff(string httpResponseContentType)
        {
            // Null and empty values return here, before ToLower, which would throw on null.
            if (string.IsNullOrEmpty(httpResponseContentType))
            {
                return ContentType.Unknown;
            }

            var header = httpResponseContentType.ToLower();

            // Matching is by substring, so "application/xhtml+xml" becomes HTML rather than XML
            // because this test comes before the xml one.
            if (header.IndexOf("html", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.HTML;
            // SVG is tested before image, so "image/svg+xml" becomes SVG rather than Image.
            if (header.IndexOf("svg", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.SVG;
            if (header.IndexOf("image", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Image;
            // This test must come before the java plugin test below, which would otherwise also
            // see "java" inside "text/javascript".
            if (header.IndexOf("javascript", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("ecmascript", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Javascript;
            if (header.IndexOf("css", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.CSS;
            if (header.IndexOf("excel", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("spreadsheetml", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Excel;
            if (header.IndexOf("msword", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("wordprocessingml", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Word;
            if (header.IndexOf("image", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Image;
            if (header.IndexOf("plain", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Text;
            if (header.IndexOf("richtext", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.RichText;
            if (header.IndexOf("audio", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Audio;
            if (header.IndexOf("pdf", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.PDF;
            // The java keyword counts as a plugin only when javascript is absent. Because && binds
            // tighter than ||, that pair forms one alternative. For example,
            // "application/java-archive" gives Plugin.
            if (header.IndexOf("flash", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("director", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("java", StringComparison.InvariantCultureIgnoreCase) > -1 && header.IndexOf("javascript", StringComparison.InvariantCultureIgnoreCase) == -1 ||
                header.IndexOf("silverlight", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("shockwave", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Plugin;
            if (header.IndexOf("video", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Video;
            if (header.IndexOf("powerpoint", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("presentationml", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Powerpoint;
            if (header.IndexOf("book", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Book;
            if (header.IndexOf("font", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Font;
            // Types such as "application/rss+xml" reach this test only when no earlier keyword,
            // such as html or svg, has matched.
            if (header.IndexOf("xml", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.XML;
            if (header.IndexOf("json", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Json;
            if (header.IndexOf("zip", StringComparison.InvariantCultureIgnoreCase) > -1 ||
                header.IndexOf("compress", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Zip;
            if (header.IndexOf("tab-separated-values", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.TabSeperatedValues;
            if (header.IndexOf("calendar", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Calendar;
            // Tab-separated values are tested earlier, so only headers such as "text/csv" land
            // here.
            if (header.IndexOf("csv", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.CommaSeperatedValues;
            if (header.IndexOf("opendocument", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.OpenDocument;
            if (header.IndexOf("graphviz", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Graphviz;
            // Catches any remaining application type. For example, "application/octet-stream"
            // gives Download. Because json, pdf, zip and others are tested first,
            // "application/json" still gives Json.
            if (header.IndexOf("application", StringComparison.InvariantCultureIgnoreCase) > -1) return ContentType.Download;

            // Headers with none of the keywords, such as "text/x-custom", end here.
            return ContentType.Unknown;
        }
    }
}
