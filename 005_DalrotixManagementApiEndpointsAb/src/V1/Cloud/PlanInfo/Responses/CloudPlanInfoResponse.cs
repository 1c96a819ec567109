/*
 * Plan limits for a cloud instance: a size name plus integer limits for container memory and CPU,
 * HTML and Chrome threads, URLs per crawl, concurrent crawls and users.
 */
namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Cloud.PlanInfo.Responses;

public class CloudPlanInfoResponse
{
    public string SizeName { get; init; }
    public int ContainerMemory { get; init; }
    public int ContainerMaxMemory { get; init; }
    public int ContainerCpu { get; init; }
    public int MaximumHtmlThreads { get; init; }
    public int MaximumChromeThreads { get; init; }
    public int MaximumUrlsPerCrawl { get; init; }
    public int ConcurrentCrawlLimit { get; init; }
    public int MaximumUsers { get; init; }
}
