using System.Text.Json.Serialization;

namespace Dalrotix.Core.Google.DataStudio.Models.Requests;

/// <summary>
/// A field the Looker Studio connector asks data for, by schema name.
/// </summary>
public sealed class Field
{
    [JsonPropertyName("name")]
    public string Name { get; set; }
}
