/*
 * File formats a report can be exported to: CSV, the zero default, or Excel.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Reports
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<ExportFileType>))]
    public enum ExportFileType
    {
        Csv,
        Excel
    }
}
