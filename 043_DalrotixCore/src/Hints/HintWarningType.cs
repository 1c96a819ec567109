using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Declaration order fixes the integers used in bulk insert, so new members must go at the end.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<HintWarningType>))] 
    public enum HintWarningType
    {
        // don't change these - they are used in bulk insert

        None,
        Issue,      
        Advisory,       
        Opportunity,
        PotentialIssue,
        Insight,
        Diagnostic,
    }
}
