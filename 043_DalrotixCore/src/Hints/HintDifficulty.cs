using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints
{
    /// <summary>
    /// Member order fixes the integers Easy=0, Moderate=1, Hard=2 used in bulk insert; only append.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumMemberConverter<HintDifficulty>))] 
    public enum HintDifficulty
    {
        // don't change these - they are used in bulk insert

        Easy,     //0

        Moderate, //1

        Hard      //2

    }
}
