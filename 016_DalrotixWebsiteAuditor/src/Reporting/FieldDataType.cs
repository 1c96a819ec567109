/*
 * Kinds of report field value, from None (0, the default) through Text, Integer, Real, Boolean and
 * DateTime to Object (6).
 */
namespace Dalrotix.WebsiteAuditor.Reporting
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;
    
    [JsonConverter(typeof(JsonStringEnumMemberConverter<FieldDataType>))]
    public enum FieldDataType
    {
        None,
        Text,
        Integer,
        Real,
        Boolean,
        DateTime,
        Object,
    }
}
