/*
 * License tiers with explicit numeric values that leave gaps, so a number must not be reused or
 * inferred from its position in the list.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.License.Abstractions;

[JsonConverter(typeof(JsonStringEnumMemberConverter<LicenseType>))]
public enum LicenseType
{
    /// <summary>
    /// None is -1, which leaves 0 for Free, so a default-initialised field reads as Free.
    /// </summary>
    None = -1,
    Free = 0,
    Trial = 1,
    Pro = 3,
    Friend = 5,
    Lite = 10,
    Server = 11,
    Cloud = 12,
    Consultancy = 13,
    Platform = 14,
    Desktop = 15,
    DesktopLegacy = 16,
    ProV4 = 17,
    NetworkLegacy = 18,
    Internal = 19,
    Individual = 20,
    Agency = 21,
    Freelancer = 22,
    Education = 23,
    Scheduling = 24,
    FreeTrial = 25,
    Import = 26,
    Standard = 27,
    Starter = 28,
    StarterPlus = 29,
    Site = 30,
    SitePlus = 31,
    CrawlerEnterprise = 32,
    Enterprise = 33,
    Unknown = 34,
    Network3 = 35,
    Team = 36,
    Professional = 37,
    LocalAudit = 38,
    InternalUsage = 39,
    Ninja = 9345866,
}
