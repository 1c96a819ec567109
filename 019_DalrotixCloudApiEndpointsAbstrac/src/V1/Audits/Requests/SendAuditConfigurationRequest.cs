namespace Dalrotix.Cloud.Api.Endpoints.Abstractions.V1.Audits.Requests;

/// <summary>
/// This data transfer object is used by the Dalrotix application client to send a user's project
/// configuration to the Cloud Application Server. This effectively creates the crawl.
///
/// The naming of the object and its properties should, in theory, match those used by
/// the client.
/// </summary>
public class SendAuditConfigurationRequest
{
    /// <summary>
    /// All fields are nullable so an older client that omits any of them still binds; the three
    /// version parts are null when not sent.
    /// </summary>
    public string? Settings { get; set; }   
    public string? PreAudit { get; set; }
    public int? VersionMajor { get; set; }
    public int? VersionMinor { get; set; }
    public int? VersionBuild { get; set; }
    public string? IpAddress { get; set; }
}
