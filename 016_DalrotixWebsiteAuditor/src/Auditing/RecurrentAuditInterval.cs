/*
 * Audit repeat intervals, numbered implicitly from 0. None is therefore the default value, and
 * Quarterly, listed last, is 6.
 */
namespace Dalrotix.WebsiteAuditor.Auditing
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<RecurrentAuditInterval>))]
    public enum RecurrentAuditInterval
    {
        None,
        Monthly,
        Fortnightly,
        Weekly,
        Daily,
        Once,
        Quarterly,
    }
}
