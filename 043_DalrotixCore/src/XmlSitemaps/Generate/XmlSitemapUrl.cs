/*
 * Represents one URL row read for a sitemap, either a page or an image, and produces the forms
 * written into the XML. EncodedUrl first percent-encodes the URL with EscapeUrl and then
 * XML-escapes the result. A character such as & therefore stays in the URL but is written as &amp;
 * in the file. EncodedAltText only XML-escapes the alt text.
 */
using System;
using System.Globalization;
using System.Security;
using System.Text;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.XmlSitemaps.Generate
{
    public class XmlSitemapUrl
    {
        public long Id { get; set; }

        public string Url { get; set; }

        /// <summary>
        /// Computed on each read, so every call encodes the URL again.
        /// </summary>
        public string EncodedUrl
        {
            get
            {
                var encoded = EscapeUrl(Url);
                return SecurityElement.Escape(encoded);
            }
        }

        public string UrlHash { get; set; }

        public int Depth { get; set; }

        public DateTime? LastModified { get; set; }

        public string AltText { get; set; }

        public string EncodedAltText => SecurityElement.Escape(AltText);

        public UrlType UrlType { get; set; }

        /// <summary>
        /// Reserved and unreserved URL characters that pass through unencoded.
        /// </summary>
        private const string UnescapedAscii = "-._~:/?#[]@!$&'()*+,;=";

        /// <summary>
        /// Copies letters, digits and the listed characters as they are, keeps valid %XX escapes,
        /// and turns a bare % into %25. Everything else is percent-encoded as its UTF-8 bytes, so
        /// "a b/é" becomes "a%20b/%C3%A9" and "50%off" becomes "50%25off". Null input returns null.
        /// </summary>
        private static string EscapeUrl(string url)
        {
            if (url == null)
            {
                return null;
            }

            var sb = new StringBuilder(url.Length);
            // Four bytes hold the longest UTF-8 encoding of one code point.
            Span<byte> buf = stackalloc byte[4];

            var i = 0;
            while (i < url.Length)
            {
                var c = url[i];

                // Preserve existing percent-escapes
                if (c == '%')
                {
                    if (i + 2 < url.Length && char.IsAsciiHexDigit(url[i + 1]) && char.IsAsciiHexDigit(url[i + 2]))
                    {
                        sb.Append(url, i, 3);
                        i += 3;
                    }
                    else
                    {
                        sb.Append("%25");
                        i++;
                    }
                    continue;
                }

                // Allowed unescaped ASCII: A-Z a-z 0-9 - . _ ~ : / ? # [ ] @ ! $ & ' ( ) * + , ; =
                if (char.IsAsciiLetterOrDigit(c) || UnescapedAscii.Contains(c))
                {
                    sb.Append(c);
                    i++;
                }
                else
                {
                    // Non-ASCII (or unsafe ASCII like space): percent-encode its UTF-8 bytes
                    Rune.DecodeFromUtf16(url.AsSpan(i), out var rune, out var consumed);

                    var len = rune.EncodeToUtf8(buf);
                    for (var k = 0; k < len; k++)
                    {
                        // Each byte is written as two uppercase hex digits, so a space becomes
                        // %20.
                        sb.Append('%').Append(buf[k].ToString("X2", CultureInfo.InvariantCulture));
                    }
                    // Consumed is 2 for a surrogate pair, so a character outside the basic plane
                    // becomes one four-byte sequence rather than two separate escapes.
                    i += consumed;
                }
            }

            return sb.ToString();
        }
    }
}
