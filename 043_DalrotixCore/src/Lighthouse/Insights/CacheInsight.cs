using System.Globalization;
using System.Net;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Http;
using Dalrotix.Core.WebsiteAuditor.Urls;

namespace Dalrotix.Core.Lighthouse.Insights;

/// <summary>
/// The "serve static assets with an efficient cache policy" insight, following Lighthouse's cache rules.
///
/// A static resource whose cache lifetime falls below <see cref="EfficientCacheLifetimeSeconds"/> is flagged
/// as having an inefficient cache policy, and the bytes a repeat view would still download are estimated from
/// a cache-hit probability over resource ages in hours.
/// </summary>
public static class CacheInsight
{
  /// <summary>
  /// 2,592,000 seconds. Lifetimes strictly below this are flagged.
  /// </summary>
  public const int EfficientCacheLifetimeSeconds = /* 30 days */60 * 60 * 24 * 30;

  /// <summary>
  /// True when Cache-Control carries no-cache, no-store, must-revalidate or private, or, when there is no
  /// Cache-Control, when Pragma contains no-cache. Directive names are compared as they are written.
  /// </summary>
  public static bool IsCachingDisabled(string? cacheControl, string? pragma)
  {
    if (string.IsNullOrEmpty(cacheControl))
    {
      return pragma?.Contains("no-cache", StringComparison.Ordinal) == true;
    }

    foreach (var directive in cacheControl.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
      // Only the directive name is checked, so "private=x" still disables caching. The match is
      // case-sensitive.
      var name = directive.Split(['='], 2)[0].Trim();

      if (name is "no-cache" or "no-store" or "must-revalidate" or "private")
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// The cache lifetime from Cache-Control max-age, otherwise from Expires measured against
  /// <paramref name="utcNow"/>. Null when neither is present; 0 when Expires cannot be parsed.
  /// </summary>
  public static long? CacheLifetimeSeconds(string? cacheControl, string? expires, DateTime utcNow)
  {
    if (!string.IsNullOrEmpty(cacheControl))
    {
      foreach (var directive in cacheControl.Split([','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
      {
        var parts = directive.Split(['='], 2, StringSplitOptions.TrimEntries);

        // max-age with a leading integer value.
        if (parts[0] == "max-age" && parts.Length == 2 && TryParseLeadingInteger(parts[1], out var maxAge))
        {
          return maxAge;
        }
      }
    }

    if (string.IsNullOrEmpty(expires))
    {
      return null;
    }

    if (!DateTime.TryParse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiresDate))
    {
      // An unparsable Expires gives 0, which UseCacheLifetimeSeconds then drops as null.
      return 0;
    }

    // A past Expires gives a negative lifetime. Partial seconds round up, so 1.2 s becomes 2.
    return (long)Math.Ceiling((expiresDate - utcNow).TotalSeconds);
  }

  private static bool TryParseLeadingInteger(string value, out long result)
  {
    var i = 0;

    // A sign is accepted, so "max-age=-5" parses as -5, which is later dropped as non-positive.
    if (i < value.Length && (value[i] is '-' or '+'))
    {
      i++;
    }
    var start = i;

    while (i < value.Length && char.IsAsciiDigit(value[i]))
    {
      i++;
    }

    if (i == start)
    {
      result = 0;
      return false;
    }

    // Only the leading sign and digits are parsed, cut at 19 characters.
    return long.TryParse(value.AsSpan(0, Math.Min(i, 19)), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result);
  }

  /// <summary>
  /// The lifetime the cache rule judges: null when caching is disabled or the lifetime is zero or negative,
  /// and 0 when no lifetime is given at all.
  /// </summary>
  public static long? UseCacheLifetimeSeconds(string? cacheControl, string? pragma, string? expires, DateTime utcNow)
  {
    if (IsCachingDisabled(cacheControl, pragma))
    {
      return null;
    }

    var lifetime = CacheLifetimeSeconds(cacheControl, expires, utcNow);

    // An explicit lifetime of zero or less drops out; a missing lifetime counts as none.
    if (lifetime is <= 0)
    {
      return null;
    }

    // No lifetime at all maps to 0, which is then flagged as inefficient and wastes all of the
    // bytes.
    return lifetime ?? 0;
  }

  /// <summary>
  /// The statuses whose responses are judged: 200, 203 and 206. A missing status is not judged.
  /// </summary>
  public static bool IsCacheableStatus(HttpStatusCode? statusCode)
  {
    return statusCode is
      HttpStatusCode.OK or                     // 200
      HttpStatusCode.NonAuthoritativeInformation or // 203
      HttpStatusCode.PartialContent;           // 206
  }

  /// <summary>
  /// The probability a resource with the given lifetime is served from cache on a repeat view, interpolated
  /// between the deciles of <see cref="ResourceAgeInHoursDeciles"/>. A lifetime of 0 hits at 0; a lifetime
  /// beyond the last finite decile hits at 1.
  /// </summary>
  public static double CacheHitProbability(double lifetimeSeconds)
  {
    var hours = lifetimeSeconds / 3600;
    // FindIndex returns the first decile at or above the age. An age of 0 matches index 0.
    var i = Array.FindIndex(ResourceAgeInHoursDeciles, decile => decile >= hours);

    // Only the infinite last decile is matched past one year, so an age beyond it hits at 1.
    if (i == ResourceAgeInHoursDeciles.Length - 1)
    {
      return 1;
    }

    // The i < 0 branch cannot occur, because the infinite last decile always matches.
    if (i <= 0)
    {
      return 0;
    }

    var decileBefore = ResourceAgeInHoursDeciles[i - 1];
    var currentDecile = ResourceAgeInHoursDeciles[i];
    var probabilityBefore = (double)(i - 1) / 10;
    var probabilityAfter = (double)i / 10;

    // For example, 2 hours gives i = 3 between 1 h and 3 h: 0.2 + (2 − 1) × 0.1 / 2 = 0.25.
    return probabilityBefore + (hours - decileBefore) * (probabilityAfter - probabilityBefore) / (currentDecile - decileBefore);
  }

  /// <summary>The bytes a repeat view is expected to download despite the cache.</summary>
  public static long CacheWastedBytes(long lifetimeSeconds, long encodedBytes)
  {
    // For example, 1000 bytes at a hit probability of 0.25 gives 750 wasted bytes.
    return (long)Math.Round((1 - CacheHitProbability(lifetimeSeconds)) * encodedBytes, MidpointRounding.AwayFromZero);
  }

  /// <summary>
  /// Sets the per-resource InefficientCachePolicy and CacheWastedBytes, then counts the internal, downloaded
  /// resources with an inefficient policy into ServeStaticAssetsWithAnEfficientCachePolicy and sums their
  /// wasted bytes into the URL's CacheWastedBytes.
  /// </summary>
  internal static void Apply(UrlResource urlResource)
  {
    // Totals are reset first, so rerunning Apply does not accumulate.
    urlResource.ServeStaticAssetsWithAnEfficientCachePolicy = 0;

    urlResource.CacheWastedBytes = 0;

    if (urlResource.Resources == null)
    {
      return;
    }

    // One clock for the whole set.
    var utcNow = DateTime.UtcNow;

    foreach (var resource in urlResource.Resources)
    {
      if (resource == null)
      {
        continue;
      }

      // Per-resource results are cleared, so a resource that is skipped this time keeps no stale
      // flag.
      resource.InefficientCachePolicy = null;
      resource.CacheWastedBytes = null;

      // Only resources with a captured Chrome request are judged.
      var entry = resource.ChromeRequestEntry;

      if (entry is not { StatusCode: { } status } || !IsCacheableStatus(status) || !IsUseCacheResourceType(entry.Type))
      {
        continue;
      }

      var responseHeaders = entry.NetworkRequestRecord?.ResponseHeaders;

      if (
        UseCacheLifetimeSeconds(
          Header(responseHeaders, "Cache-Control"),
          Header(responseHeaders, "Pragma"),
          Header(responseHeaders, "Expires"),
          utcNow) is not { } lifetime)
      {
        continue;
      }

      // Resources with caching disabled or a non-positive lifetime never reach this point, so they
      // stay unflagged rather than inefficient.
      resource.InefficientCachePolicy = lifetime < EfficientCacheLifetimeSeconds;

      if (resource.InefficientCachePolicy != true)
      {
        continue;
      }

      resource.CacheWastedBytes = CacheWastedBytes(lifetime, entry.EncodedDataLength);

      // External or not-downloaded resources keep their own flags and wasted bytes but do not
      // count toward the URL totals.
      if (!resource.IsInternal || resource.Downloaded != true)
      {
        continue;
      }

      urlResource.ServeStaticAssetsWithAnEfficientCachePolicy =
        urlResource.ServeStaticAssetsWithAnEfficientCachePolicy is { } count ? count + 1 : null;

      urlResource.CacheWastedBytes += resource.CacheWastedBytes;
    }
  }

  /// <summary>
  /// The static resource types the cache rule judges, scripts among them.
  /// </summary>
  private static bool IsUseCacheResourceType(PuppeteerSharp.ResourceType type)
  {
    return StaticResources.IsStaticResourceType(type);
  }

  private static string? Header(IDictionary<string, string>? headers, string name)
  {
    return headers is not null && headers.TryGetValue(name, out var value) ? value : null;
  }

  /// <summary>
  /// Sets the URL's own InefficientCachePolicy from its captured response, for static content types with a
  /// cacheable status.
  /// </summary>
  internal static void ApplyToResourceRow(CrawledPage crawledPage, UrlResource urlResource, HttpStatusCode? statusCode)
  {
    // This uses the same status set as IsCacheableStatus. The content types must be kept in step
    // with IsUseCacheResourceType by hand.
    if (urlResource.ContentType is not (ContentType.Image or ContentType.CSS or ContentType.Javascript or ContentType.Font or ContentType.SVG or ContentType.LayoutImage)
        || statusCode is not (HttpStatusCode.OK or HttpStatusCode.NonAuthoritativeInformation or HttpStatusCode.PartialContent))
    {
      return;
    }

    var httpWebResponse = crawledPage.HttpWebResponse;

    if (UseCacheLifetimeSeconds(
      httpWebResponse.CacheControl,
      httpWebResponse.Headers?["Pragma"],
      httpWebResponse.Expires,
      DateTime.UtcNow) is { } lifetime)
    {
      // A null lifetime leaves InefficientCachePolicy unchanged, because this method never resets
      // it.
      urlResource.InefficientCachePolicy = lifetime < EfficientCacheLifetimeSeconds;
    }
  }

  /// <summary>
  /// Resource ages in hours at each decile; the probability a resource is served from cache rises by a tenth
  /// between neighbouring deciles.
  /// </summary>
  private static readonly double[] ResourceAgeInHoursDeciles =
    [0, 0.2, 1, 3, 8, /* 0.5 day */12, /* 1 day */24, /* 2 days */48, /* 3 days */72, /* 1 week */168, /* 1 year */365 * 24, double.PositiveInfinity];
}
