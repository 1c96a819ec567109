/*
 * Status of one cloud license's container, with a submit time and a running flag both derived from
 * stored fields.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Monitoring.Responses;

public class CloudContainerResponse
{
    public string? CloudLicenseUuid { get; set; }

    public string? SubdomainName { get; set; }

    public string? DomainName { get; set; }

    public string? CloudLicenseStatus { get; set; }

    public string? NomadJobId { get; set; }

    public string? NomadJobStatus { get; set; }

    public long? SubmitTime { get; set; }

    /// <summary>
    /// SubmitTime is divided by 1,000,000 and then read as Unix milliseconds, so it is treated as
    /// nanoseconds. For example, 5,000,000,000 becomes 5,000 ms after the epoch, with the
    /// sub-millisecond part dropped by integer division. A null SubmitTime gives null.
    /// </summary>
    public DateTime? SubmitDateTime
    {
        get
        {
            if (SubmitTime is null) return null;

            return  DateTimeOffset.FromUnixTimeMilliseconds(SubmitTime.Value / 1_000_000).UtcDateTime;
        }
    }

    /// <summary>
    /// True only when the job status equals running in any letter case; a null status gives false.
    /// </summary>
    public bool IsRunning => NomadJobStatus?.Equals("running", System.StringComparison.OrdinalIgnoreCase) ?? false;

    public string? DataCenter { get; set; }

    public string? IpAddress { get; set; }

    public string? ImageVersion { get; set; }

    public string? Node { get; set; }
}
