/*
 * Reduces a configured user-agent string to the product token used to match robots.txt groups.
 * Extract trims the input and, for browser-style headers starting with "Mozilla/", searches inside
 * the header for the crawler name. Otherwise it takes the leading run of token characters. An
 * empty result becomes the wildcard. FallbackTokens supplies alternative group names to try for
 * specific tokens.
 */
namespace Dalrotix.Core.Robots
{
    public static class RobotsAgentToken
    {
        public const string Wildcard = "*";

        private const string Compatible = "compatible;";
        private const string BrowserPrefix = "Mozilla/";

        private static readonly string[] YandexFallback = ["Yandex"];

        /// <summary>
        /// Example: "Googlebot/2.1 (+...)" gives "Googlebot" because '/' ends the run; blank or
        /// null input gives "*".
        /// </summary>
        public static string Extract(string configured)
        {
            if (string.IsNullOrWhiteSpace(configured))
            {
                return Wildcard;
            }

            var value = configured.AsSpan().Trim();
            if (value.StartsWith(BrowserPrefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return ToToken(CrawlerInBrowserHeader(value), configured);
            }

            return ToToken(LeadingToken(value), configured);
        }

        /// <summary>
        /// Only "YandexBot", in any letter case, has a fallback ("Yandex"); every other token gets
        /// an empty list.
        /// </summary>
        public static IReadOnlyList<string> FallbackTokens(string token)
        {
            return string.Equals(token, "YandexBot", StringComparison.OrdinalIgnoreCase)
                ? YandexFallback
                : Array.Empty<string>();
        }

        /// <summary>
        /// First tries the word after "compatible;", so "Mozilla/5.0 (compatible; Bingbot/2.0)"
        /// yields "Bingbot". Failing that, it takes the first word ending in bot, spider or
        /// crawler.
        /// </summary>
        private static ReadOnlySpan<char> CrawlerInBrowserHeader(ReadOnlySpan<char> value)
        {
            var compatibleIndex = value.IndexOf(Compatible.AsSpan(), StringComparison.OrdinalIgnoreCase);

            if (compatibleIndex >= 0)
            {
                var token = LeadingToken(value[(compatibleIndex + Compatible.Length)..].TrimStart());
                if (!token.IsEmpty)
                {
                    return token;
                }
            }

            // Each pass skips non-token characters such as digits and punctuation, then reads one
            // word. The slice always shrinks, so the loop ends.
            while (!value.IsEmpty)
            {
                var index = 0;

                while (index < value.Length && !IsTokenChar(value[index]))
                {
                    index++;
                }

                var token = LeadingToken(value[index..]);
                if (token.EndsWith("bot", StringComparison.OrdinalIgnoreCase)
                    || token.EndsWith("spider", StringComparison.OrdinalIgnoreCase)
                    || token.EndsWith("crawler", StringComparison.OrdinalIgnoreCase))
                {
                    return token;
                }

                value = value[(index + token.Length)..];
            }

            return default;
        }

        private static ReadOnlySpan<char> LeadingToken(ReadOnlySpan<char> value)
        {
            var index = 0;
            while (index < value.Length && IsTokenChar(value[index]))
            {
                index++;
            }

            return value[..index];
        }

        private static bool IsTokenChar(char c)
        {
            // Digits are excluded, so version numbers split tokens.
            return char.IsAsciiLetter(c) || c is '-' or '_';
        }

        private static string ToToken(ReadOnlySpan<char> token, string configured)
        {
            if (token.IsEmpty)
            {
                return Wildcard;
            }

            // Equal lengths mean the token is the whole configured string, which is returned as is
            // without allocating a copy.
            return token.Length == configured.Length
                ? configured
                : token.ToString();
        }
    }
}
