namespace Dalrotix.Management.Abstractions.Cloud.Licensing
{
    public enum CloudLicenseStatus
    {
    }
}

namespace Dalrotix.Management.Abstractions.Cloud.Migration
{
    public enum MigrationStatus
    {
    }
}

namespace Dalrotix.Management.Abstractions.Cloud.Orchestration
{
    public enum OrchestrationType
    {
    }

    public enum OrchestrationStatus
    {
    }
}

namespace Dalrotix.Management.Abstractions.Cloud.Time
{
    /// <summary>
    /// A time zone a cloud instance can run in: its IANA id (e.g. "Europe/London") and display name.
    /// </summary>
    public sealed class TimeZone
    {
        public string Id { get; set; } = null!;
        public string? DisplayName { get; set; }
    }
}
