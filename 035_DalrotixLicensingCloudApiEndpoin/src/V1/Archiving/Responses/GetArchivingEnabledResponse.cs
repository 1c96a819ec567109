/*
 * Tells a caller whether archiving is on, whether runs are dry runs, the age limits in days, and
 * an optional bandwidth cap.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public class GetArchivingEnabledResponse
{
    public bool Enabled { get; set; }
    public bool DryRun { get; set; }
    public int ArchiveAfterDays { get; set; }
    public int DeleteAfterDays { get; set; }
    /// <summary>
    /// Null means no bandwidth limit was supplied.
    /// </summary>
    public int? BandwidthLimitKBps { get; set; }
}
