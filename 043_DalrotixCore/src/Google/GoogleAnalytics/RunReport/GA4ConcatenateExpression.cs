/*
 * Describes a GA4 expression that joins the listed dimension names with a delimiter.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport;

public class GA4ConcatenateExpression
{
    public List<string> DimensionNames { get; set; }

    public string Delimiter { get; set; }
}
