/*
 * The four kinds of dialog are exchanged as member names. The converter uses no naming strategy,
 * so Beforeunload is written with exactly that casing.
 */
#region Using Directives

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

#endregion

namespace Dalrotix.Core.Chrome.Protocol.Chrome.Page
{
    /// <summary>
    ///     Javascript dialog type.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DialogType
    {
        Alert,

        Confirm,

        Prompt,

        Beforeunload
    }
}
