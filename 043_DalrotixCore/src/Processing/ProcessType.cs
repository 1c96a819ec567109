/*
 * Splits processes into tasks and reports, with Task as the zero default.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Processing
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ProcessType>))]
    public enum ProcessType
    {
        Task,
        Report,
    }
}
