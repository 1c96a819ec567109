/*
 * Underscored members such as Local_storage have no EnumMember attribute, so they are written
 * exactly as spelled. All and Other sit after the specific kinds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Storage
{
    /// <summary>
    ///     Enum of possible storage types.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StorageType
    {
        Appcache,

        Cookies,

        File_systems,

        Indexeddb,

        Local_storage,

        Shader_cache,

        Websql,

        Service_workers,

        Cache_storage,

        All,

        Other
    }
}
