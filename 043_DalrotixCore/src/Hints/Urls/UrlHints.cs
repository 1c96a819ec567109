/*
 * Pairs a 64-bit URL hash with a byte array of hints for that URL.
 */
namespace Dalrotix.Core.Hints.Urls;

public sealed record UrlHints(long UrlHash, byte[] Hints);
