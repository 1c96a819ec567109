/*
 * Network speed choices: Network is 0 and the default, the connection presets follow, and
 * LightHouse is last at 9.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<NetworkSpeed>))]
    public enum NetworkSpeed
    {
        Network,
        RegularGPRS,
        Regular2G,
        Good2G,
        Regular3G,
        Good3G,
        Regular4G,
        RegularDSL,
        RegularWiFi,
        LightHouse,
    }
}
