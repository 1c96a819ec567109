using System;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Http;

/// <summary>
/// Reads the cookies of one Set-Cookie header line. A line may hold several cookies separated by commas (a comma
/// inside an Expires date does not separate); each <see cref="Get"/> returns the next one, or null at the end. A
/// cookie the runtime refuses (bad name or value) throws from Get, and the next Get goes on with the one after.
/// </summary>
public sealed class CookieParser
{
    // A comma starts a new cookie only when "name=" follows before any ';'.
    static readonly Regex CookieSeparator = new(@",(?=\s*[^;,=\s]+\s*=)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    readonly string[] _cookies;
    int _next;

    public CookieParser(string setCookieHeader)
    {
        _cookies = CookieSeparator.Split(setCookieHeader ?? string.Empty);
    }

    public Cookie Get()
    {
        while (_next < _cookies.Length)
        {
            var parts = _cookies[_next++].Split(';');
            var nameValue = parts[0];
            var equals = nameValue.IndexOf('=');
            if (equals <= 0)
            {
                continue;
            }

            var cookie = new Cookie(nameValue[..equals].Trim(), nameValue[(equals + 1)..].Trim().Trim('"'));
            long? maxAge = null;
            for (var i = 1; i < parts.Length; i++)
            {
                var attribute = parts[i].Trim();
                var split = attribute.IndexOf('=');
                var key = (split < 0 ? attribute : attribute[..split]).Trim();
                var value = split < 0 ? string.Empty : attribute[(split + 1)..].Trim();

                switch (key.ToLowerInvariant())
                {
                    case "domain":
                        cookie.Domain = value;
                        break;
                    case "path":
                        cookie.Path = value;
                        break;
                    case "expires":
                        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expires))
                        {
                            cookie.Expires = expires;
                        }
                        break;
                    case "max-age":
                        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
                        {
                            maxAge = seconds;
                        }
                        break;
                    case "secure":
                        cookie.Secure = true;
                        break;
                    case "httponly":
                        cookie.HttpOnly = true;
                        break;
                    case "comment":
                        cookie.Comment = value;
                        break;
                }
            }

            // Max-Age wins over Expires (RFC 6265 5.3); zero or less expires the cookie at once.
            if (maxAge is { } age)
            {
                cookie.Expires = age <= 0 ? DateTime.UtcNow.AddSeconds(-1) : DateTime.UtcNow.AddSeconds(Math.Min(age, int.MaxValue));
            }

            return cookie;
        }

        return null;
    }
}
