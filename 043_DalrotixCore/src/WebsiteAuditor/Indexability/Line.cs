/*
 * Parses one robots.txt line. It cuts off any comment, trims the rest, splits at the first ':' and
 * classifies the field case-insensitively. Field and Value stay null for blank, comment-only and
 * colon-less lines.
 */
using System;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    /// <summary>
    /// One robots.txt line split into its field and value ("Field: Value"); anything after a '#'
    /// is a comment.
    /// </summary>
    internal class Line
    {
        public LineType Type { get; }
        public string Field { get; set; }
        public string Value { get; set; }

        public Line(string line)
        {
            var text = line ?? string.Empty;
            // The '#' is searched for before the colon, so "Disallow: /a#b" keeps only "/a" as its
            // value.
            var commentIndex = text.IndexOf('#');
            if (commentIndex >= 0)
            {
                text = text.Substring(0, commentIndex);
            }

            text = text.Trim();
            // A blank line and a line that held only a comment both come out as Comment.
            if (text.Length == 0)
            {
                Type = LineType.Comment;
                return;
            }

            // Only the first colon splits the line, so a value with its own colons, such as a
            // sitemap URL, stays whole.
            var separatorIndex = text.IndexOf(':');
            if (separatorIndex < 0)
            {
                Type = LineType.Unknown;
                return;
            }

            Field = text.Substring(0, separatorIndex).Trim();
            Value = text.Substring(separatorIndex + 1).Trim();
            Type = GetLineType(Field);
        }

        private static LineType GetLineType(string field)
        {
            // Lower-casing makes "User-Agent" and "USER-AGENT" match. Noindex counts as an access
            // rule along with allow and disallow.
            switch (field.ToLowerInvariant())
            {
                case "user-agent":
                    return LineType.UserAgent;
                case "sitemap":
                    return LineType.Sitemap;
                case "allow":
                case "disallow":
                case "noindex":
                    return LineType.AccessRule;
                case "crawl-delay":
                    return LineType.CrawlDelayRule;
                default:
                    return LineType.Unknown;
            }
        }
    }
}
