/*
 * Follow-up actions a hint can carry, with None as the zero default; JSON serialization goes
 * through the named converter.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<HintAction>))]
    public enum HintAction
    {
        None,
        Optimise,
        Fix,
        Investigate,
    }
}
