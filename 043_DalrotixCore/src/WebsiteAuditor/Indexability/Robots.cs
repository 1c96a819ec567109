using System;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    /// <summary>
    /// Path helpers for robots-style access rules: '*' in a rule stands for any run of
    /// characters and a trailing '$' anchors the rule to the end of the path; otherwise a rule
    /// matches every path that starts with it.
    /// </summary>
    internal static class Robots
    {
        /// <summary>
        /// Gives every path a leading "/", so an empty path becomes "/".
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }

            return path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
        }

        public static bool IsPathMatch(string path, string rulePath)
        {
            var star = rulePath.IndexOf('*');
            if (star < 0)
            {
                return rulePath.EndsWith("$", StringComparison.Ordinal)
                    ? string.Equals(path, rulePath[..^1], StringComparison.Ordinal)
                    : path.StartsWith(rulePath, StringComparison.Ordinal);
            }

            if (!path.StartsWith(rulePath[..star], StringComparison.Ordinal))
            {
                return false;
            }

            var rest = path.AsSpan(star);
            var pattern = rulePath.AsSpan(star + 1);
            while (true)
            {
                star = pattern.IndexOf('*');
                if (star < 0)
                {
                    return pattern.EndsWith("$")
                        ? rest.EndsWith(pattern[..^1], StringComparison.Ordinal)
                        : rest.IndexOf(pattern, StringComparison.Ordinal) >= 0;
                }

                // The leftmost place of each segment leaves the longest rest for the segments
                // after it, so no other place needs trying.
                var segment = pattern[..star];
                var index = rest.IndexOf(segment, StringComparison.Ordinal);
                if (index < 0)
                {
                    return false;
                }

                rest = rest[(index + segment.Length)..];
                pattern = pattern[(star + 1)..];
            }
        }
    }
}
