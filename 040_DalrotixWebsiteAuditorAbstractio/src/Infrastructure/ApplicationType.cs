/*
 * Application kinds; DalrotixConfig counts Desktop as desktop and every other value as cloud.
 */
namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure;

using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

[JsonConverter(typeof(JsonStringEnumMemberConverter<ApplicationType>))]
public enum ApplicationType
{
    Desktop,
    Docker,
    LocalDevelopment,
    DockerDevelopment
}
