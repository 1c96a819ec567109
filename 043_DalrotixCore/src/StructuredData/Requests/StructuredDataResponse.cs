using Dalrotix.Analysers.StructuredData;

namespace Dalrotix.Core.StructuredData.Requests
{
    /// <summary>
    /// Answer of the structured data URL and HTML checks: the analysis results, or the error.
    /// </summary>
    public class StructuredDataResponse
    {
        public bool IsError { get; set; }

        public string ErrorMessage { get; set; }

        public StructuredDataAnalyzerResults Results { get; set; }
    }
}
