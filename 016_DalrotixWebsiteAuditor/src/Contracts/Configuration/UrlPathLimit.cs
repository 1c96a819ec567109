/*
 * Pairs a URL pattern with a limit and a crawl counter that can be shared across threads.
 */
#nullable disable
using System.Text.Json.Serialization;
using System.Threading;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Contracts.Configuration;

public class UrlPathLimit
{
    private int _crawled;

    public string Id { get; set; }

    public string Pattern { get; set; }

    [JsonConverter(typeof(IntConverter))]
    public int Limit { get; set; }

    /// <summary>
    /// Volatile gives each read and write cross-thread visibility, but Crawled++ is a separate read
    /// and write, not one atomic step.
    /// </summary>
    public int Crawled { get => Volatile.Read(ref _crawled); set => Volatile.Write(ref _crawled, value); }

    [JsonConverter(typeof(BooleanConverter))]
    public bool Valid { get; set; }
}
