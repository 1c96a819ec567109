/*
 * Middle JSON layer where the "value" property binds to the images script's result record.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Chrome
{
    internal sealed record ImagesScriptResultValue
    {
        [JsonPropertyName("value")]
        public ImagesScriptResult ImagesScriptResult
        {
            get;
            set;
        }
    }
}
