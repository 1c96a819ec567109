/*
 * Contract over robots.txt: its raw content, the sitemaps it lists, a per-agent view, and a URL
 * check that also outputs the rule used.
 */
using Dalrotix.Robotstxt;
using Serilog;
using System.Collections.Generic;

namespace Dalrotix.Core.Robots
{
	public interface IRobotsDotText
    {
        string Content { get; }
        IReadOnlyList<string> Sitemaps { get; }
        RobotsAgentView ForAgent(string userAgent, ILogger logger = null);
        bool IsUrlAllowed(string url, string userAgent, out string ruleUsed);
    }
}
