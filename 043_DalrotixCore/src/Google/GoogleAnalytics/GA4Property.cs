/*
 * Describes one GA4 property with its account, name, industry and currency, plus a Selected flag
 * read through BooleanConverter and the count and first entry of its data streams.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GA4Property
{
    public string Name { get; set; }

    public string Account { get; set; }

    public string DisplayName { get; set; }

    public string IndustryCategory { get; set; }

    public string CurrencyCode { get; set; }

    [JsonConverter(typeof(BooleanConverter))]
    public bool Selected { get; set; }

    public int NumberOfDataStreams { get; set; }

    public GA4DataStream FirstDataStream { get; set; }
}
