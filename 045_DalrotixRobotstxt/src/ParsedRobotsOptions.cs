namespace Dalrotix.Robotstxt;

/// <summary>
/// Opt-in publishing cleanups a <see cref="ParsedRobots" /> snapshot can apply at parse time. The body
/// itself always parses verbatim; every property defaults to off.
/// </summary>
public sealed class ParsedRobotsOptions
{
    /// <summary>
    /// Remove any rule for the URL root path ("/"), in groups where at least one other
    /// non-empty path rule remains, so a robots.txt that disallows everything except individual
    /// files becomes usable for URL discovery instead of every specific file staying blocked.
    /// </summary>
    public bool RemoveRootPathRules { get; init; }
}
