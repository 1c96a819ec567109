namespace Dalrotix.Api.Core.Projects.Queries;

// Narrow list row of WebsiteAudit (Dapper maps by property name): UUID, name, url,
// number of crawls, last crawled.
public sealed class ProjectListItem
{
    public string Uuid { get; set; } = String.Empty;

    public string Name { get; set; } = String.Empty;

    public string Url { get; set; } = String.Empty;

    public int NumberOfCrawls { get; set; }

    public DateTime? LastCrawled { get; set; }
}
