using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Reports
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<StructuredDataExplorerType>))]
    public enum StructuredDataExplorerType
    {
        /// <summary>
        /// Object is the default value (0).
        /// </summary>
        Object, // can no longer be "All" because we don't have proper rendered / response aggregated layout 
        Property
    }
}
