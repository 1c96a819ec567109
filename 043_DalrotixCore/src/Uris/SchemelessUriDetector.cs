using System;

namespace Dalrotix.Core.Uris
{
    /// <summary>
    /// Tells a relative-looking href that is really an absolute address written without its scheme
    /// (e.g. "www.example.com/page") from a path relative to the page. Such hrefs are kept as
    /// written instead of being resolved against the page or base URI.
    /// </summary>
    public sealed class SchemelessUriDetector
    {
        public static SchemelessUriDetector Default { get; } = new SchemelessUriDetector("www.");

        private readonly string _hostPrefix;

        public SchemelessUriDetector(string hostPrefix)
        {
            _hostPrefix = hostPrefix;
        }

        /// <summary>
        /// True when the href's first segment (up to '/', '?' or '#') starts with the host prefix and
        /// is a host name: dot-separated labels of letters, digits and hyphens, at least two after
        /// the prefix, optionally with a numeric port.
        /// </summary>
        public bool IsSchemelessAbsolute(ReadOnlySpan<char> href)
        {
            var end = href.IndexOfAny('/', '?', '#');
            var authority = end < 0 ? href : href[..end];
            if (!authority.StartsWith(_hostPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var colon = authority.IndexOf(':');
            if (colon >= 0)
            {
                var port = authority[(colon + 1)..];
                if (port.IsEmpty || !int.TryParse(port, out _))
                {
                    return false;
                }

                authority = authority[..colon];
            }

            var labels = 0;
            foreach (var label in authority[_hostPrefix.Length..].ToString().Split('.'))
            {
                if (label.Length == 0 || label[0] == '-' || label[^1] == '-')
                {
                    return false;
                }

                foreach (var c in label)
                {
                    if (!char.IsAsciiLetterOrDigit(c) && c != '-')
                    {
                        return false;
                    }
                }

                labels++;
            }

            return labels >= 2;
        }
    }
}
