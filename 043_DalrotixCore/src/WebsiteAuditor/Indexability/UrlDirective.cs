/*
 * Turns user-supplied path lines into prefix or pattern rules and tests paths against them. Each
 * line may start with a Disallow, Allow, Exlude or Include keyword, which is stripped. The
 * remainder is rewritten as a robots Allow or Disallow line chosen by the single allowed flag, so
 * every rule shares that flag. Patterns not ending in $ or * get * appended. IsPathMatch returns
 * true on the first matching rule and false when none match, but returns the allowed flag itself
 * when no rules were read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    internal class UrlDirective
    {
        /// <summary>
        /// Chooses the kind of every rule and is the answer IsPathMatch gives when there are no
        /// rules.
        /// </summary>
        private bool _allowed;
        /// <summary>
        /// Stays null until ReadLines runs; IsPathMatch reads it only after checking HasRules.
        /// </summary>
        private List<AccessRule> globalAccessRules;

        public string Raw { get; private set; }

        /// <summary>
        /// Becomes true only once at least one line turned into an access rule.
        /// </summary>
        public bool HasRules { get; private set; }

        /// <summary>
        /// Static method to load a url directive
        /// </summary>
        /// <param name="content">The content of the directive. For example "/email-friend /tag/"</param>
        /// <param name="allowed">Is the directive allowed with follow = true, false = excluded with follow=false, none = follow=true. Dalrotix does not support noFollow yet</param>
        /// <returns></returns>
        public static UrlDirective Load(string content, bool allowed)
        {
            return new UrlDirective(content, allowed);
        }

        public UrlDirective(string content, bool allowed)
        {
            this._allowed = allowed;
            this.HasRules = false;
            this.Raw = content;

            // Blank content leaves HasRules false, so IsPathMatch simply returns the allowed flag.
            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            // Remove blank lines
            var lines = content.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToArray();

            if (lines.Length == 0)
            {
                return;
            }

            ReadLines(lines);
        }

        /// <summary>
        /// This constructor leaves Raw null, and a null list throws on Count.
        /// </summary>
        public UrlDirective(List<string> urls, bool allowed)
        {
            this._allowed = allowed;
            this.HasRules = false;

            // No rules
            if (urls.Count == 0)
            {
                return;
            }

            ReadLines(urls.ToArray());
        }

        /// <summary>
        /// Read lines and separate rules for specified user-agents
        /// </summary>
        /// <param name="lines">Lines collection.</param>
        private void ReadLines(string[] lines)
        {
            globalAccessRules = new List<AccessRule>();
            // Rules get orders 1, 2, 3 in line order because of the pre-increment below.
            int orderCursor = 0;

            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];

                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                var processedLine = line.Trim();

                // The outer keyword tests are case-sensitive, so only lines starting with the
                // capitalised keyword lose their prefix. Example: "Disallow : /tag/" becomes
                // "/tag/".
                if (processedLine.StartsWith("Disallow")) {
			        if (processedLine.StartsWith("Disallow : ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Disallow : ", string.Empty);
			        else if (processedLine.StartsWith("Disallow: ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Disallow: ", string.Empty);
			        else if (processedLine.StartsWith("Disallow:", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Disallow:", string.Empty);
                } else if (processedLine.StartsWith("Allow")) {
                    if (processedLine.StartsWith("Allow : ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Allow : ", string.Empty);
			        else if (processedLine.StartsWith("Allow: ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Allow: ", string.Empty);
			        else if (processedLine.StartsWith("Allow:", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Allow:", string.Empty);
		        } else if (processedLine.StartsWith("Exlude")) {
			        // Keyword spelled "Exlude" exactly as matched here; "Exclude" lines are not
			        // stripped.
			        if (processedLine.StartsWith("Exlude : ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Exlude : ", string.Empty);
			        else if (processedLine.StartsWith("Exlude: ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Exlude: ", string.Empty);
			        else if (processedLine.StartsWith("Exlude:", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Exlude:", string.Empty);
		        } else if (processedLine.StartsWith("Include")) {
			        if (processedLine.StartsWith("Include : ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Include : ", string.Empty);
			        else if (processedLine.StartsWith("Include: ", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Include: ", string.Empty);
			        else if (processedLine.StartsWith("Include:", StringComparison.OrdinalIgnoreCase))
				        processedLine = processedLine.Replace("Include:", string.Empty);
		        }

                // The keyword written by the user is ignored. With allowed false, "/tag/" becomes
                // "Disallow:/tag/", and an "Allow:" line would also become a Disallow rule.
                var genericLine = new Line((this._allowed ? "Allow" : "Disallow") + ":" + processedLine.Trim() ?? "");

                // Lines the Line parser does not classify as an access rule are skipped and do not
                // set HasRules.
                if (genericLine.Type != LineType.AccessRule) {
                    continue;
                }


                genericLine.Value = genericLine.Value.Trim();

                if (!genericLine.Value.EndsWith("$") && !genericLine.Value.EndsWith("*"))
                {
                    genericLine.Value += "*";
                }

                switch (genericLine.Type)
                {
                    case LineType.AccessRule:
                        var accessRule = this._allowed ? AccessRule.CreateAllowedRule(genericLine, ++orderCursor) : AccessRule.CreateDisalllowRule(genericLine, ++orderCursor);
                        // Set explicitly so the rule's flag always equals this directive's flag,
                        // whichever factory made it.
                        accessRule.Allowed = this._allowed;
                        globalAccessRules.Add(accessRule);
                        break;
                }

                HasRules = true;
            }
        }
        
        /// <summary>
        /// Check does specified path match current rules.
        /// </summary>
        /// <param name="path">Path to check.</param>
        public bool IsPathMatch(string path)
        {
            // An allow directive without rules therefore matches every path, and a disallow one
            // matches none.
            if (!this.HasRules)
            {
                return this._allowed;
            }

            // No rules
		    if (globalAccessRules.Count == 0) {
		        return this._allowed;
            }

		    // The shared Robots normaliser puts paths in the same form the rules use before
		    // comparing.
		    path = Robots.NormalizePath(path);

		    if (globalAccessRules != null) {
		        for (var i = 0; i < globalAccessRules.Count; i++) {
		            AccessRule rule = globalAccessRules[i];
			        if (Robots.IsPathMatch(path.Substring(1), rule.Path.Substring(1))) {
					    // The first match returns true regardless of rule order or the rule's
					    // Allowed value.
					    return true;
			        }
		        }
	        }

	        // No rule matched, so the result is false even for an allow directive, unlike the
	        // no-rules fallback above.
	        return false;
        }
    }
}
