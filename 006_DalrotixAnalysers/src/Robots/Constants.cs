/*
 * Holds "*", the robots user-agent value that matches every agent.
 */
namespace Dalrotix.Analysers.Robots;

public static class Constants
{
	public const string UserAgentWildcard = "*";
}
