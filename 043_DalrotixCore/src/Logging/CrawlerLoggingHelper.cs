/*
 * Extension methods on a Serilog ILogger, in three pairs named ExcludedUrl, DisallowedUrl and
 * DisallowedNoindexUrl. Each Uri overload passes the URI's AbsoluteUri to the string overload of
 * the same name. Every method is marked NoInlining, so the JIT keeps each one as a separate call.
 */
namespace Dalrotix.Core.Logging;

using System.Runtime.CompilerServices;
using Serilog.Events;
using Dalrotix.Common.Logging;
using Serilog;

public static class CrawlerLoggingHelper
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ExcludedUrl(this ILogger logger, Uri uri) => ExcludedUrl(logger, uri.AbsoluteUri);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ExcludedUrl(this ILogger logger, string url)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DisallowedUrl(this ILogger logger, Uri uri) => DisallowedUrl(logger, uri.AbsoluteUri);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DisallowedUrl(this ILogger logger, string url)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DisallowedNoindexUrl(this ILogger logger, Uri uri) => DisallowedNoindexUrl(logger, uri.AbsoluteUri);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DisallowedNoindexUrl(this ILogger logger, string url)
    {
    }
}
