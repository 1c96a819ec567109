/*
 * Builds one robots.txt rule from a field/value line. The value is normalised into a path, and the
 * field name, matched case-insensitively, decides whether the rule allows access or marks noindex.
 */
using System;
using System.Text.RegularExpressions;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal class AccessRule : Rule
    {
        public string Path { get; }
        public bool Allowed { get; set; }
        public bool Noindex { get; }

        public AccessRule(string userAgent, Line line, int order) : base(userAgent, order)
        {
            // A line with no field yields a rule whose Path is null and whose Allowed and Noindex
            // are both false.
            if (string.IsNullOrEmpty(line.Field))
            {
                return;
            }

            // Runs of asterisks collapse to one, so "/a**b" becomes "/a*b". A value without a
            // leading slash, such as "tmp", becomes "/tmp".
            Path = Regex.Replace(line.Value, @"\*+", "*");
            if (!string.IsNullOrEmpty(Path) && !Path.StartsWith("/"))
            {
                Path = "/" + Path;
            }

            var emptyUrl = string.IsNullOrEmpty(Path);

            if (line.Field.ToLowerInvariant().Equals("disallow"))
            {
                // An empty Disallow value permits everything, so a Disallow rule is allowed only
                // when its path is empty.
                Allowed = emptyUrl;
                return;
            }

            // Allow sets Allowed whatever the path, even an empty one. Any other field, such as
            // Noindex, leaves Allowed false.
            Allowed = line.Field.ToLowerInvariant().Equals("allow");
            if (Allowed)
            {
                return;
            }

            Noindex = line.Field.ToLowerInvariant().Equals("noindex");
        }

        /// <summary>
        /// Both factories overwrite Field on the line they are given before building, and pass an
        /// empty user agent.
        /// </summary>
        public static AccessRule CreateDisalllowRule(Line line, int order)
        {
            line.Field = "Disallow";
            return new AccessRule(string.Empty, line, order);
        }

        public static AccessRule CreateAllowedRule(Line line, int order)
        {
            line.Field = "Allow";
            return new AccessRule(string.Empty, line, order);
        }
    }
}
