using System.ComponentModel;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Http;

// Named members make sure we are being specific with which version of HTTP protocol we are dealing with
[JsonConverter(typeof(JsonStringEnumMemberConverter<HttpProtocol>))]
public enum HttpProtocol
{
    
    [Description("http/1.1")]
    H11,

    [Description("http/1")]
    H1,

    [Description("h2")]
    H2,
    
    [Description("h3")]
    H3
}
