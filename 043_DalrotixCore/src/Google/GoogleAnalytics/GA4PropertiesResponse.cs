/*
 * One page of GA4 properties and the token for requesting the next page.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Google.GoogleAnalytics;

public class GA4PropertiesResponse
{
    public List<GA4Property> Properties { get; set; }

    public string NextPageToken { get; set; }
}
