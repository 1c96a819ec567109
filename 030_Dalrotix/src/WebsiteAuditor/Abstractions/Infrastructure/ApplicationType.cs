using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Abstractions.Infrastructure
{
    /// <summary>
    /// Serialized by name, so renaming a member breaks stored values.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ApplicationType>))]
    public enum ApplicationType
    {
        /// <summary>
        /// Application is being ran directly from a compiled exe.
        /// </summary>
        Desktop,

        /// <summary>
        /// Application is being ran within a docker image.
        /// </summary>
        Docker,

        /// <summary>
        /// Application is being ran locally.
        /// </summary>
        LocalDevelopment,

        /// <summary>
        /// Application is being ran within a local docker instance.
        /// </summary>
        DockerDevelopment,
    }
}
