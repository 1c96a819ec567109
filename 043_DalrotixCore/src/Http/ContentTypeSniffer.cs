/*
 * Maps a resource to a coarse ContentType category: first from how the reference was found in a
 * page (the UriSource), and only when that gives no answer, from the HTTP response's Content-Type
 * header. The header check is an ordered chain of exact, prefix and substring tests, and the first
 * match wins. Moving a test can therefore change the answer for any type that more than one test
 * would catch.
 */
using System;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.Http
{
    public static class ContentTypeSniffer
    {
        /// <summary>
        /// The source takes precedence over the header. For the tag, link and stylesheet sources
        /// listed below, the header is never read, so an image-tag reference is Image even if the
        /// server answered text/html.
        /// </summary>
        public static ContentType Sniff(UriSource source, string httpResponseContentType)
        {
           // First sniff by source
            switch (source)
            {
                case UriSource.AMPAudioTag:
                case UriSource.AudioTag:
                    return ContentType.Audio;
                case UriSource.AMPVideoTag:
                case UriSource.VideoTag:
                    return ContentType.Video;
                case UriSource.StyleSheet:
                    return ContentType.CSS;
                case UriSource.ImageTag:
                case UriSource.AMPImageTag:
                case UriSource.StyleSheetImage:
                case UriSource.IconImage:
                case UriSource.PictureTag:
                case UriSource.FaviconImage:
                case UriSource.ImageSrcSet:
                case UriSource.PictureSrcSet:
                case UriSource.ScriptImage:
                    return ContentType.Image;
                case UriSource.Javascript:
                case UriSource.Script:
                    return ContentType.Javascript;
                case UriSource.FontLink:
                    return ContentType.Font;
                default:
                    // Any source not listed above is classified from the header alone, so a null
                    // header here yields Unknown.
                    return Sniff(httpResponseContentType);
            }
        }

        /// <summary>
        /// The chain is order-sensitive. Broad prefix and substring tests shadow everything after
        /// them, so a new type with an exact match belongs above any broader test that would also
        /// catch it.
        /// </summary>
        private static ContentType Sniff(string httpResponseContentType)
        {
            // Both null and "" give Unknown. A whitespace-only header matches none of the tests
            // below and also ends as Unknown.
            if (String.IsNullOrEmpty(httpResponseContentType))
                return ContentType.Unknown;

            var span = httpResponseContentType.AsSpan();

            // Exact tests compare the whole header case-insensitively. "TEXT/HTML" matches, but a
            // value carrying parameters, such as "text/html; charset=utf-8", does not and
            // continues down the chain.
            if (span.Equals("text/html".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.HTML;
            if (span.Equals("text/javascript".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Javascript;
            if (span.Equals("text/ecmascript".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Javascript;
            // This must stay above the "image" prefix test; otherwise "image/svg+xml" would come
            // back as Image.
            if (span.Equals("image/svg+xml".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.SVG;
            if (span.StartsWith("image".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Image;
            if (span.Equals("text/css".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.CSS;
            // The substring test catches both "font/woff2" and "application/font-woff". It sits
            // above the "application" catch-all so that the latter is not reported as Download.
            if (span.IndexOf("font".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Font;
            if (span.Equals("application/pdf".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.PDF;
            if (span.Equals("application/json".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("application/json+ld".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Json;
            // These are prefix tests, so "video/mp4" gives Video and "audio/mpeg" gives Audio.
            if (span.StartsWith("vid".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Video;
            if (span.StartsWith("aud".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Audio;
            if (span.Equals("application/xml".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("text/xml".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.IndexOf("rss+xml".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                span.IndexOf("atom+xml".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.XML;
            if (span.Equals("text/csv".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.CommaSeperatedValues;
            // Any type naming zip or compress matches here, e.g. "application/zip",
            // "application/gzip" or "application/x-compress".
            if (span.IndexOf("zip".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                span.IndexOf("compress".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Zip;
            // This sits above the Word test because the spreadsheet type
            // "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" also contains
            // "document". "application/vnd.ms-excel" is caught by "excel".
            if (span.IndexOf("excel".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                span.IndexOf("sheet".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Excel;
            // Checked before Word, whose "document" substring would also match the modern Office
            // presentation type.
            if (span.IndexOf("presentationml".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Powerpoint;
            // The "document" substring also matches opendocument types, so those are left to the
            // OpenDocument check below.
            if ((span.IndexOf("msword".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1 ||
                span.IndexOf("document".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1) &&
                span.IndexOf("opendocument".AsSpan(), StringComparison.OrdinalIgnoreCase) == -1)
                return ContentType.Word;
            if (span.Equals("text/plain".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return ContentType.Text;
            if (span.IndexOf("richtext".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.RichText;
            if (span.IndexOf("powerpoint".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Powerpoint;
            if (span.IndexOf("book".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Book;
            if (span.IndexOf("tab-separated-values".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.TabSeperatedValues;
            if (span.IndexOf("calendar".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Calendar;
            if (span.IndexOf("opendocument".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.OpenDocument;
            if (span.IndexOf("graphviz".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Graphviz;
            // Catch-all: any remaining type mentioning application, e.g.
            // "application/octet-stream", is treated as a download.
            if (span.IndexOf("application".AsSpan(), StringComparison.OrdinalIgnoreCase) > -1)
                return ContentType.Download;

            // Reached by headers that match none of the tests above, such as "text/markdown".
            return ContentType.Unknown;
        }
    }
}
