using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Declaration order gives None=0 through Serious=5 for bulk insert, so inserting or reordering
    /// shifts stored values.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<HintImportance>))] 
    public enum HintImportance
    {
        // don't change these - they are used in bulk insert

        None,
        Low,      //1
        Medium,     //2
        High,       //3
        Critical,   //4
        Serious,     //5
    }
}
