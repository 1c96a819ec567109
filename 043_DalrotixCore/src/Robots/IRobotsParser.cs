/*
 * Contract for per-user-agent path checks; two of them also return a rule string via out,
 * alongside CrawlDelay and RemovePath.
 */
namespace Dalrotix.Core.Robots;

public interface IRobotsParser
{
    bool IsPathAllowed(string userAgent, string path);
    bool IsPathAllowed(string userAgent, string path, out string rule);
    bool IsPathIndexable(string userAgent, string path, out string rule);

    long CrawlDelay(string userAgent);

    void RemovePath(string path);
}
