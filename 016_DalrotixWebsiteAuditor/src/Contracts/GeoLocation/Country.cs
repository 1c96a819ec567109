/*
 * Country name and code as two settable strings, with no defaults.
 */
namespace Dalrotix.WebsiteAuditor.Contracts.GeoLocation;

public class Country
{
    public string Name { get; set; }
    public string Code { get; set; }
}
