using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics;

/// <summary>
/// A Google Analytics account with its property summaries, as the Admin API's accountSummaries list returns it.
/// Selected marks the account the audit settings chose.
/// </summary>
public class AccountSummary
{
    public string Name { get; set; }

    public string Account { get; set; }

    public string DisplayName { get; set; }

    public List<PropertySummary> PropertySummaries { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool Selected { get; set; }
}
