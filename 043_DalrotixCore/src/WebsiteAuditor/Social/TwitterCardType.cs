/*
 * Twitter card kinds, read and written as JSON strings through JsonStringEnumMemberConverter; None
 * is the zero default.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Social;

[JsonConverter(typeof(JsonStringEnumMemberConverter<TwitterCardType>))]
public enum TwitterCardType
{
    None,
    Summary,
    SummaryWithLargeImage,
    Photo,
    Gallery,
    App,
    Player,
    PlayerWithApprovalGuide,
    Product
}
