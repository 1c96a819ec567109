/*
 * Turns an HttpResponseMessage into the flat properties of the base wrapper: a merged header
 * collection, status, content metadata, caching and connection hints, compression flags and parsed
 * cookies. The main constructor fills Headers first, because the later steps read values back
 * through GetResponseHeader, including the compression check. A second constructor builds a
 * wrapper from a status, content type, byte array and prepared headers. The parameterless
 * constructor only creates an empty header collection. The static GetCookies splits Set-Cookie
 * values by line, parses each with CookieParser and drops any cookie that fails to parse.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using Rebex.Security.Certificates;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Crawler;

namespace Dalrotix.Core.Http;

public class HttpClientResponseWrapper : BaseHttpWebResponseWrapper
{
    public Certificate Certificate { get; set; }

    public WebException WebException { get; set; }

    public Exception Exception { get; set; }

    public string Content { get; set; }

    public byte[] Bytes { get; set; }

    public HttpClientResponseWrapper(HttpResponseMessage response)
        : base()
    {
        // Null error
        if (response == null)
        {
            // With a null response every property keeps its base default, and Headers is not
            // created here as it is in the parameterless constructor.
            return;
        }

        this.Headers = new NameValueCollection();

        // Content headers are added before message headers, and Add appends rather than replaces,
        // so a name present in both keeps all of its values in that order.
        foreach (KeyValuePair<string, IEnumerable<string>> responseHeader in response.Content.Headers.ToList())
        {
            foreach (string value in responseHeader.Value)
            {
                this.Headers.Add(responseHeader.Key, value);
            }
        }

        foreach (KeyValuePair<string, IEnumerable<string>> responseHeader in response.Headers)
        {
            foreach (string value in responseHeader.Value)
            {
                this.Headers.Add(responseHeader.Key, value);
            }
        }

        this.StatusCode = response.StatusCode;
        this.StatusDescription = response.ReasonPhrase;

        // Length, charset and media type are read only when Content-Type is present, and a missing
        // Content-Length becomes 0.
        if (response.Content.Headers.ContentType != null)
        {
            this.ContentType = response.Content.Headers.ContentType?.ToString();
            this.ContentLength = response.Content.Headers.ContentLength ?? 0;
            this.CharacterSet = response.Content.Headers.ContentType?.CharSet;
            this.MediaType = response.Content.Headers.ContentType?.MediaType;
        }

        // Several encodings are joined with commas, so gzip and br give "gzip,br". With none the
        // result is an empty string, not null, so GetCompression skips its ?? fallback and goes on
        // to the custom header.
        this.ContentEncoding = string.Join(",", response.Content.Headers.ContentEncoding);
        this.ContentLanguage = response.Content.Headers.ContentLanguage?.ToString();
        this.LastModified = GetLastModified(response);

        this.ProtocolVersion = response.Version;
        this.ResponseUri = response.RequestMessage?.RequestUri;
        this.Server = response.Headers.Server?.ToString();

        this.ETag = response.Headers.ETag?.ToString();

        if (response.Content.Headers.Expires.HasValue)
        {
            this.Expires = response.Content.Headers.Expires.Value.ToString(CultureInfo.InvariantCulture);
        }

        this.CacheControl = this.GetResponseHeader("Cache-Control");
        this.Vary = this.GetResponseHeader("Vary");
        // When Vary is null the lifted comparison null > -1 is false, so AcceptEncoding is false.
        this.AcceptEncoding = this.Vary?.IndexOf("Accept-Encoding", StringComparison.OrdinalIgnoreCase) > -1;
        this.Connection = this.GetResponseHeader("Connection");
        // Only a whole Connection value equal to Keep-Alive, ignoring case, matches. A list such
        // as "keep-alive, Upgrade" falls through to the Keep-Alive header check below.
        this.KeepAlive = string.Compare(this.Connection, "Keep-Alive", StringComparison.OrdinalIgnoreCase) == 0;

        if (!this.KeepAlive)
        {
            this.KeepAlive = this.GetResponseHeader("Keep-Alive").IsNotNullOrEmpty();
        }

        this.Location = this.GetLocation(response.Headers.Location);

        this.GetCompression();

        // GetValues throws for a header that is absent, so presence is checked first.
        if (response.Headers.Any(h => h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
        {
            var cookieHeaders = response.Headers.GetValues("Set-Cookie");
            this.Cookies = GetCookies(cookieHeaders);
        }

        this.CheckForSecurityHeaders();
    }

    public static CookieCollection GetCookies(IEnumerable<string> setCookies)
    {
        var collection = new CookieCollection();

        foreach (string setCookie in setCookies)
        {
            if (setCookie.IsNullOrWhiteSpace())
            {
                continue;
            }

            // Check if multiple headers were set
            foreach (string s in setCookie.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(l => !l.IsNullOrWhiteSpace()).ToArray())
            {
                try
                {
                    var p = new CookieParser(s);

                    // The loop reads cookies until Get returns null, and an exception from any one
                    // Get is discarded.
                    while (true)
                    {
                        try
                        {
                            var cookie = p.Get();

                            if (cookie == null)
                            {
                                break;
                            }

                            // Only add cookies with actual names
                            if (cookie.Name.IsNotNullOrEmpty())
                            {
                                // A cookie with no domain is flagged through
                                // DomainImplicitPropertyInfo, a step skipped when that handle is
                                // null.
                                if (cookie.Domain.IsNullOrEmpty())
                                {
                                    // Cookie inherits Uri info
                                    DomainImplicitPropertyInfo?.SetValue(cookie, true);
                                }

                                collection.Add(cookie);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        return collection;
    }

    public HttpClientResponseWrapper(HttpStatusCode statusCode, string contentType, byte[] content, NameValueCollection headers)
        : base()
    {
        this.StatusCode = statusCode;
        this.Headers = headers;
        this.ContentType = contentType;
        // Only the length is kept, and it is 0 for a null array; the bytes are not stored in Bytes
        // or Content.
        this.ContentLength = content != null ? content.Length : 0;
        this.GetCompression();
    }

    public HttpClientResponseWrapper()
    {
        this.Headers = new NameValueCollection();
    }

    private static DateTime GetLastModified(HttpResponseMessage response)
    {
        try
        {
            // A missing Last-Modified gives DateTime.MinValue. The DateTime of the offset value
            // drops the offset.
            return response.Content.Headers.LastModified?.DateTime ?? DateTime.MinValue;
        }
        catch (ProtocolViolationException)
        {
            return DateTime.MinValue;
        }
    }

    private void GetCompression()
    {
        string contentEncoding = this.ContentEncoding ?? this.GetResponseHeader("Content-Encoding");

        // This can also be stored in another custom header
        if (string.IsNullOrEmpty(contentEncoding))
        {
            contentEncoding = this.GetResponseHeader("X-Content-Encoding-Over-Network");
        }

        // Check response headers for gzip
        if (string.IsNullOrEmpty(contentEncoding))
        {
            return;
        }

        // gzip and deflate are tested separately, so "gzip, deflate" sets both flags.
        if (contentEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.GZip = true;
        }

        if (contentEncoding.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) > -1)
        {
            this.Deflate = true;
        }
    }
}
