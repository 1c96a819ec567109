/*
 * Subdomain handling with explicit values; None is -1, so the zero default is CheckHttpStatus
 * rather than None.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;
    
    [JsonConverter(typeof(JsonStringEnumMemberConverter<SubdomainConfiguration>))]
    public enum SubdomainConfiguration
    {
        None = -1,
        CheckHttpStatus = 0,
        TreatAsInternal = 1,
        Exclude = 2,
    }
}
