/*
 * Middle JSON layer where the "value" property binds to the frontend script's measurements record.
 */
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Chrome
{
    internal sealed record FrontendScriptResultValue
    {
        [JsonPropertyName("value")]
        public FrontendScriptResult FrontendScriptResults
        {
            get;
            set;
        }
    }
}
