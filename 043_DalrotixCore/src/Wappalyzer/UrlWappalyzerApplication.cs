/*
 * Record linking one URL to one detected application by their hashes, with the version and
 * confidence found; both hash properties are serialized through a custom JSON converter.
 */
using System.Text.Json.Serialization;
using Dalrotix.Common.Data;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Wappalyzer;

public record UrlWappalyzerApplication
{
    public long Id { get; set; }
    
    [MigrationIgnore]
    public string Name { get; set; }
    
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }
    
    [JsonConverter(typeof(LongToStringConverter))]
    public long ApplicationNameHash { get; set; }
    public string Version { get; set; }
    public int Confidence { get; set; }
}
