/*
 * Keeps one process-wide store of cookies keyed by the host of a Uri, with one CookieCollection
 * per host in which each cookie name appears once. Cookies come in from HTTP responses or from
 * browser cookie parameters and are merged under the shared Locker, so a repeated name updates the
 * stored cookie. Readers build a Cookie header string for one host, copy one host's cookies, or
 * fill a CookieContainer limited to a crawl scope. Copies are clones, so callers cannot change
 * stored cookies through them.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Http;

internal static class CookieJar
{
    /// <summary>
    /// Guards the CookieCollection values. The dictionary is concurrent, but looping over a
    /// collection or updating one in place must happen while this lock is held.
    /// </summary>
    internal static readonly Lock Locker = new();

    private static readonly ConcurrentDictionary<string, CookieCollection> Cookies;

    static CookieJar()
    {
        Cookies = new ConcurrentDictionary<string, CookieCollection>(StringComparer.Ordinal);
    }

    internal static void Clear()
    {
        using var _ = Locker.EnterScope();
        Cookies.Clear();
    }

    /// <summary>
    /// Joins the host's cookies as "name=value;" pairs, with any "=" removed from names. For
    /// example, a=1 and b=2 give "a=1;b=2;". An unknown host yields an empty string. An exception
    /// on one cookie skips only that cookie.
    /// </summary>
    internal static string GetCookieHeader( Uri uri )
    {
        Cookies.TryGetValue( uri.Host, out var cookies );
        
        var vals = new StringBuilder();
        
        if ( cookies != null )
        {
            using var _ = Locker.EnterScope();

            for ( int i = 0; i < cookies.Count; i++ )
            {
                var cookie = cookies[i];

                try
                {
                    vals.Append( $"{cookie.Name.Replace( "=", string.Empty )}={cookie.Value};" );
                }
                catch
                {
                    // Ignored
                }

            }
        }

        var val = vals.ToString();
        vals.Clear();
        
        return val;
    }

    /// <summary>
    /// Returns null, not an empty collection, both for an unknown host and for a host with no
    /// non-null cookies, so callers must check for null.
    /// </summary>
    internal static CookieCollection CopyCookies( Uri uri )
    {
        var destination = new CookieCollection();

        using ( Locker.EnterScope() )
        {
            if ( !Cookies.TryGetValue( uri.Host, out var source ) )
                return null;
            
            for ( int i = 0; i < source.Count; i++ )
            {
                var cookie = source[i];
                if ( cookie != null )
                    destination.Add( Clone( cookie ) );
            }
        }

        return destination.Count > 0 ? destination : null;
    }

    /// <summary>
    /// Domain and Path are copied only when non-empty, so a source without them leaves the clone's
    /// defaults.
    /// </summary>
    private static Cookie Clone( Cookie cookie )
    {
        var clone = new Cookie
        {
            Name = cookie.Name,
            Value = cookie.Value,
            Secure = cookie.Secure,
            HttpOnly = cookie.HttpOnly,
            Expires = cookie.Expires
        };

        if ( !string.IsNullOrEmpty( cookie.Domain ) )
            clone.Domain = cookie.Domain;

        if ( !string.IsNullOrEmpty( cookie.Path ) )
            clone.Path = cookie.Path;

        return clone;

    }

    /// <summary>
    /// Matches a case-insensitive substring, not the whole name. For example, "sess" matches
    /// "SessionId".
    /// </summary>
    internal static bool ContainsCookie( Uri uri, string namePatten )
    {
        using var _ = Locker.EnterScope();
        
        if ( !Cookies.TryGetValue( uri.Host, out var cookies ) )
            return false;

        for ( int i = 0; i < cookies.Count; i++ )
        {
            if ( cookies[i].Name.IndexOf( namePatten, StringComparison.OrdinalIgnoreCase ) > -1 )
                return true;
        }

        return false;
    }

    /// <summary>
    /// Adds cookies from http response to the cookie jar.
    /// </summary>
    /// <param name="response"></param>
    internal static void AddCookies(IHttpWebResponseWrapper response)
    {
        // Cookies are filed under ResponseUri's host, which can differ from the requested host.
        if ( response?.Cookies == null || response.Cookies.Count == 0 )
            return;
        
        AddCookies(response.ResponseUri, response.Cookies);
    }

    internal static void AddCookies( Uri hostUri, PuppeteerSharp.CookieParam[] cookies )
    {
        // A null array is ignored. An empty array builds an empty collection, which the next
        // overload drops.
        if ( cookies == null )
            return;

        var cookieCollection = new CookieCollection();
        
        for ( int i = 0; i < cookies.Length; i++ )
        {
            var c = cookies[i];
            
            var cookie = new Cookie
            {
                Name = c.Name,
                Secure = c.Secure ?? false,
                Value = c.Value,
                Domain = c.Domain,
                HttpOnly = c.HttpOnly ?? false,
                Path = c.Path,
            };

            if (c.Expires.HasValue)
                cookie.Expires = c.Expires.Value.ToDateTimeFromEpoch();

            cookieCollection.Add( cookie );

        }

        AddCookies( hostUri, cookieCollection );
    }

    internal static void AddCookies(Uri hostUri, CookieCollection cookies)
    {
        if ( cookies == null || cookies.Count == 0 )
            return;

        // One lock covers the whole batch. An exception stops the loop and is swallowed, and
        // cookies added before it stay.
        try
        {
            using ( Locker.EnterScope() )
            {
                for ( int i = 0; i < cookies.Count; i++ )
                {
                    var cookie = cookies[i];
                    AddOrUpdateCoookie( hostUri, cookie );
                }
            }
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The caller must hold Locker. Cookies match by name alone, ordinal, ignoring domain and path.
    /// </summary>
    private static void AddOrUpdateCoookie( Uri uri, Cookie cookieToAdd )
    {
        if ( uri == null || cookieToAdd == null )
            return;

        var cookies = Cookies.GetOrAdd( uri.Host, _ => new CookieCollection() );

        bool cookieFound = false;

        for ( int i = 0; i < cookies.Count; i++ )
        {
            var cookie = cookies[i];
            
            if ( string.Equals( cookieToAdd.Name, cookie.Name, StringComparison.Ordinal ) )
            {
                // On a match, Domain and HttpOnly of the stored cookie are kept, and the other
                // listed fields are overwritten.
                cookie.Secure = cookieToAdd.Secure;
                cookie.Expired = cookieToAdd.Expired;
                cookie.Expires = cookieToAdd.Expires;
                cookie.Value = cookieToAdd.Value;
                cookie.Path = cookieToAdd.Path;
                cookieFound = true;
                break;
            }
        }

        // A new name is stored as the passed object, not a clone.
        if ( !cookieFound )
            cookies.Add( cookieToAdd );
    }
    
    /// <summary>
    /// Locking wrapper for adding a single cookie.
    /// </summary>
    internal static void AddCoookie( Uri uri, Cookie cookieToAdd )
    {
        if ( uri == null || cookieToAdd == null )
            return;

        using ( Locker.EnterScope() )
        {
            AddOrUpdateCoookie( uri, cookieToAdd );
        }
    }

    internal static void DeleteCookies( Uri uri )
    {
        using ( Locker.EnterScope() )
        {
            // Removes only this exact host's entry; subdomains keep theirs.
            Cookies.TryRemove( uri.Host, out var _ );
        }
    }

    /// <summary>
    /// Builds a CookieContainer for the .NET HttpClient to use. Only includes
    /// cookies whose host is within the crawl scope.
    /// </summary>
    internal static CookieContainer GetCookieContainer(CrawlCredentialScope scope)
    {
        var cookieContainer = new CookieContainer();

        using (Locker.EnterScope())
        {
            AddInScopeCookies(cookieContainer, scope);
        }

        return cookieContainer;
    }

    /// <summary>
    /// Adds all in-scope cookies to a CookieContainer.
    /// Caller is responsible for holding Locker.
    /// </summary>
    private static void AddInScopeCookies(CookieContainer container, CrawlCredentialScope scope)
    {
        // The host key is turned into an https Uri only to ask the scope, which is checked at each
        // call.
        foreach (var (host, cookies) in Cookies)
        {
            if (cookies == null || cookies.Count == 0)
                continue;

            // Scope decisions are made live, not captured at credential save time.
            if (!Uri.TryCreate("https://" + host, UriKind.Absolute, out var cookieUri) ||
                !scope.IsInScope(cookieUri))
                continue;

            for (int i = 0; i < cookies.Count; i++)
            {
                try
                {
                    var cookie = cookies[i];
                    if (cookie == null)
                        continue;

                    // CookieContainer.Add throws when a cookie's Domain does not fit the host; the
                    // catch skips such cookies. A clone is added so the container cannot change
                    // stored cookies.
                    container.Add(new Uri("https://" + host), Clone(cookie));
                }
                catch
                {
                    // Skip cookies that fail validation
                }
            }
        }
    }

}
