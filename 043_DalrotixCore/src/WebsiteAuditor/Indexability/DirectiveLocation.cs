/*
 * Where an indexing directive was found. Values 4 to 7 name combinations as their own members
 * rather than bit flags: 4 is HTTP and Meta, while Meta | HTTP would give 3, which is Robots, so
 * members must not be combined with bitwise OR.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Indexability;

[JsonConverter(typeof(JsonStringEnumMemberConverter<DirectiveLocation>))] 
public enum DirectiveLocation
{
    [Description("None")]
    None = 0,
    [Description("Meta")]
    Meta = 1,
    [Description("HTTP")]
    HTTP = 2,
    [Description("Robots")]
    Robots = 3,
    [Description("HTTP & Meta")]
    HTTPMeta = 4,
    [Description("Robots & Meta")]
    RobotsMeta = 5,
    [Description("Robots & HTTP")]
    RobotsHTTP = 6,
    [Description("Robots, HTTP & Meta")]
    RobotsHTTPMeta = 7
}
