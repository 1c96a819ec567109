/*
 * What extraction does with its matches, numbered 0 to 7 in order; First is the default and
 * WordCount is 7.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;
    
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ContentExtractionOperation>))]
    public enum ContentExtractionOperation
    {
        First,
        FirstFive,
        Last,
        All,
        Count,
        Length,
        Check,
        WordCount,
    }
}
