using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Configuration
{
    /// <summary>
    /// The page the application opens on.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<StartPage>))]
    public enum StartPage
    {
        /// <summary>
        /// Serialized as a string member name, so renaming a member alters stored settings.
        /// </summary>
        Desktop = 0,
        Server = 1
    }
}
