/*
 * Sends an audit's settings, its pre-audit data, the client version parts and the IP address, all
 * as optional values.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Audits.Requests;

public class SendAuditConfigurationRequest
{
    public string? Settings { get; set; }
    public string? PreAudit { get; set; }
    public int? VersionMajor { get; set; }
    public int? VersionMinor { get; set; }
    public int? VersionBuild { get; set; }
    public string? IpAddress { get; set; }
}
