using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Networking.ProxyCheck
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<StatusResult>))] 
    public enum StatusResult
    {
        /// <summary>
        /// Stored by member name through the converter, so renames change stored data.
        /// </summary>
        OK,
        Warning,
        Denied,
        Error,
        // Not checked yet: the default of a new ProxyCheckResult.
        Unknown
    }
}
