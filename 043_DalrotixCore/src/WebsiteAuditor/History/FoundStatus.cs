/*
 * Result of comparing an item against history: new, lost, equal or changed, with New as the
 * default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.History
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<FoundStatus>))]
    public enum FoundStatus
    {
        New,
        Lost,
        Equal,
        Changed
    }
}
