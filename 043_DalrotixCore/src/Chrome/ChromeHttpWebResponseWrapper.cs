/*
 * Turns one captured browser network entry, plus the cookies the page exposes, into the base
 * response wrapper's properties. The constructor sets the method, URI, status and a fallback
 * length first. If the entry has response headers, it merges cookies, copies every header into
 * Headers, and then derives its other fields from that collection, so the header copy must come
 * before any lookup. CharacterSet is parsed before Location because Location is resolved with it,
 * and the security-header check runs last.
 */
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;

namespace Dalrotix.Core.Chrome;

public sealed class ChromeHttpWebResponseWrapper : BaseHttpWebResponseWrapper
{
    public ChromeHttpWebResponseWrapper(EntryItem entry, PuppeteerSharp.CookieParam[] cookies)
    {
        Headers = new NameValueCollection();
        Cookies = new CookieCollection();

        var urlStr = entry.OriginalRequestUrl;

        Method = entry.NetworkRequestRecord?.Method ?? "GET";

        ResponseUri = UriHelper.TryCreate(urlStr);

        // A missing status becomes NotImplemented, and a 304 is reported as OK, so
        // StatusDescription then reads "OK".
        StatusCode = entry.StatusCode.GetValueOrDefault(HttpStatusCode.NotImplemented);

        if (StatusCode == HttpStatusCode.NotModified) {
            StatusCode = HttpStatusCode.OK;
        }
        StatusDescription = StatusCode.ToString();

        // TransferSize is only a fallback, because a parseable Content-Length header replaces it
        // further down.
        if (ContentLength == 0)
        {
            ContentLength = (long)entry.TransferSize;
        }

        var responseHeaders = entry.NetworkRequestRecord?.ResponseHeaders;

        // With no headers the constructor stops here, so Cookies and Headers stay empty and
        // CheckForSecurityHeaders is never called.
        if (!responseHeaders.HasItems())
        {
            return;
        }

        // An absent set-cookie header is passed to GetCookies as an empty string.
        var value = entry.NetworkRequestRecord!.ResponseHeaders.TryGetValue("set-cookie", out var val) ? val : string.Empty;

        Cookies = GetCookies(value);

        if (cookies is not null && cookies.Length > 0)
        {
            for (int index = 0; index < cookies.Length; ++index)
            {
                var cookie = cookies[index];

                if (cookie.Name.IsNullOrEmpty())
                {
                    continue;
                }

                try
                {
                    // Cookies parsed from the set-cookie header win, so a page cookie with the
                    // same name is skipped.
                    if (Cookies[cookie.Name] is not null)
                    {
                        continue;
                    }

                    // Any exception thrown while building or adding a cookie is swallowed, so one
                    // bad cookie doesn't stop the rest. A missing Expires becomes epoch 0 before
                    // conversion, and the "js" comment marks the cookie's source.
                    var cookie2 = new System.Net.Cookie
                    {
                        Value = cookie.Value,
                        Domain = cookie.Domain,
                        Secure = cookie.Secure.GetValueOrDefault(),
                        Expires = cookie.Expires.GetValueOrDefault().ToDateTimeFromEpoch(),
                        HttpOnly = cookie.HttpOnly.GetValueOrDefault(),
                        Name = cookie.Name,
                        Path = cookie.Path,
                        Comment = "js"
                    };

                    Cookies.Add(cookie2);
                }
                catch
                {
                }
            }
        }

        foreach (var key in responseHeaders!.Keys)
        {
            Headers.Add(key, responseHeaders[key]);
        }

        Expires = GetResponseHeader(HttpResponseHeader.Expires.ToString());
        ETag = GetResponseHeader("Etag");
        CacheControl = GetResponseHeader("Cache-Control");
        Vary = GetResponseHeader(HttpResponseHeader.Vary.ToString());
        Server = GetResponseHeader(HttpResponseHeader.Server.ToString().ToLowerInvariant());

        if (Headers["Content-Length"] != null && long.TryParse(Headers["Content-Length"],
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var contentLen))
        {
            ContentLength = contentLen;
        }

        ContentLanguage = Headers["Content-Language"];
        ContentType = Headers["Content-Type"];
        if (!string.IsNullOrEmpty(ContentType))
        {
            var contentTypeSpan = ContentType.AsSpan();
            // The charset is everything after "charset=" up to the end of the string, so
            // "text/html; charset=UTF-8" gives "UTF-8", and any parameter that follows is kept as
            // well.
            int charsetKeyIndex = contentTypeSpan.IndexOf("charset=".AsSpan(), StringComparison.OrdinalIgnoreCase);
            if (charsetKeyIndex > -1)
            {
                CharacterSet = contentTypeSpan.Slice(charsetKeyIndex + 8, contentTypeSpan.Length - (charsetKeyIndex + 8)).ToString();
            }
        }

        Location = GetLocation(GetResponseHeader(HttpResponseHeader.Location.ToString().ToLowerInvariant()), CharacterSet);

        ContentEncoding = Headers["Content-Encoding"];

        if (ContentEncoding.IsNullOrEmpty())
        {
            // This header is read only when Content-Encoding is null or empty.
            ContentEncoding = Headers["X-Content-Encoding-Over-Network"];
        }

        var encoding = ContentEncoding?.Trim();

        if (!string.IsNullOrEmpty(encoding))
        {
            // Matching is by substring, so "gzip, deflate" sets both GZip and Deflate.
            if (encoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) > -1)
            {
                GZip = true;
            }

            if (encoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) > -1)
            {
                Deflate = true;
            }
        }

        var strLm = Headers["Last-Modified"];

        if (strLm.IsNotNullOrEmpty())
        {
            if (DateTime.TryParse(strLm, CultureInfo.InvariantCulture, out var convert))
            {
                LastModified = convert;
            }
            else
            {
                // as it comes through from Chrome headers, it is in the format:
                // 2021-08-03T02:32:18Z
                // which will be a fail... so try that
                if (DateTime.TryParseExact(strLm,
                        "yyyy-MM-ddTHH:mm:ssZ",
                        CultureInfo.CurrentCulture,
                        DateTimeStyles.AdjustToUniversal,
                        out convert))
                {
                    LastModified = convert;
                }
            }
        }

        // A null Vary makes the comparison false, so AcceptEncoding is true only when Vary names
        // Accept-Encoding.
        AcceptEncoding = Vary?.IndexOf("Accept-Encoding", StringComparison.OrdinalIgnoreCase) > -1;

        Connection = GetResponseHeader(HttpResponseHeader.Connection.ToString());

        // Only a Connection value equal to "Keep-Alive", ignoring case, matches here, so
        // "keep-alive, Upgrade" does not. The mere presence of a Keep-Alive header is then checked
        // as a second way to set KeepAlive.
        KeepAlive = string.Compare(Connection, "Keep-Alive", StringComparison.OrdinalIgnoreCase) == 0;

        if (KeepAlive is false)
        {
            KeepAlive = GetResponseHeader("Keep-Alive").IsNotNullOrEmpty();
        }

        CheckForSecurityHeaders();
    }
}
