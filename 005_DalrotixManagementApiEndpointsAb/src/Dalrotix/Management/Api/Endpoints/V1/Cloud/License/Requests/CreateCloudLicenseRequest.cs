/*
 * Collects the values for creating a cloud license, from its identity and owner through network
 * placement to container and crawl limits.
 */
using Dalrotix.Management.Abstractions.Cloud.Instance;
using Dalrotix.Management.Abstractions.Cloud.Licensing;

namespace Dalrotix.Management.Api.Endpoints.V1.Cloud.License.Requests;

public sealed class CreateCloudLicenseRequest
{
    /// <summary>
    /// Starts null despite its non-nullable type until a caller assigns it.
    /// </summary>
    public string         CloudLicenseUuid    { get; set; } = null!;
    /// <summary>
    /// This is the only nullable ID, and it stays null unless set.
    /// </summary>
    public int?           LegacyServerId      { get; set; }
    public int            SubscriptionLicenseId { get; set; }
    public int            UserId              { get; set; }
    public int            CloudFeaturesId     { get; set; }
    public CloudLicenseType   CloudLicenseType { get; set; }
    public CloudLicenseStatus Status           { get; set; }
    public DataCenter         DataCenter       { get; set; }
    public string?        SubdomainName       { get; set; }
    public string?        DomainName          { get; set; }
    public string?        TimeZone            { get; set; }
    /// <summary>
    /// IpAddressOctet is an int while IpAddress is a nullable string, and nothing here ties the two
    /// together.
    /// </summary>
    public int            IpAddressOctet      { get; set; }
    public string?        IpAddress           { get; set; }
    public IpAddressType  IpAddressType       { get; set; }
    /// <summary>
    /// These resource and crawl limits are plain ints with no defaults, so omitted values arrive as
    /// zero.
    /// </summary>
    public int            ContainerMemory     { get; set; }
    public int            ContainerCpu        { get; set; }
    public int            MaximumHtmlThreads  { get; set; }
    public int            MaximumChromeThreads{ get; set; }
    public int            MaximumUrlsPerCrawl { get; set; }
    public int            ConcurrentCrawlLimit{ get; set; }
    public int            MaximumUsers        { get; set; }
}
