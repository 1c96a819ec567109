/*
 * One stored user agent; UserAgentFixer rewrites Value in place while loading and indexes records
 * by value.
 */
namespace Dalrotix.Core.UserAgents
{
    public sealed record UserAgent
    {
        public long Id { get; set; }
        public bool IsMobile { get; set; }
        public string? Name { get; set; }
        public string Value { get; set; }
        public bool IsDefault { get; set; }
        public string? ChromeDeviceName { get; set; }
    }
}
