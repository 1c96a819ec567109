/*
 * Shapes for a report request's dimensions: each dimension has a name and an optional expression,
 * which holds lower-case, upper-case or concatenate parts.
 */
namespace Dalrotix.Core.Google.GoogleAnalytics.RunReport
{
    public class GA4Dimension
    {
        public string Name { get; set; }
        public GA4DimensionExpression DimensionExpression { get; set; }
    }

    public class GA4DimensionExpression
    {
        public GA4CaseExpression lowerCase { get; set; }
        public GA4CaseExpression upperCase { get; set; }
        public GA4ConcatenateExpression concatenate { get; set; }
    }

    public class GA4CaseExpression
    {
        public string DimensionName { get; set; }
    }
}
