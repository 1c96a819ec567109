/*
 * HTTP authentication scheme, either Basic (0, the default) or Ntlm (1), as held by
 * IWebRequesterConfig.HttpAuthType.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.Configuration
{
    using Dalrotix.Json.Convertors;
    using System.Text.Json.Serialization;

    [JsonConverter(typeof(JsonStringEnumMemberConverter<HttpAuthType>))]
    public enum HttpAuthType
    {
        Basic,
        Ntlm,
    }
}
