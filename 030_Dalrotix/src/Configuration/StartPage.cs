using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Configuration
{
    /// <summary>
    /// Describes the available start pages of a Dalrotix web application.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<StartPage>))]
    public enum StartPage
    {
        /// <summary>
        /// Serialized as the member names.
        /// </summary>
        Desktop,
        Server
    }
}
