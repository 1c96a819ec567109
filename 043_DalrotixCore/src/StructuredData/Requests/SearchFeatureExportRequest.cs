using Dalrotix.Analysers.StructuredData;

namespace Dalrotix.Core.StructuredData.Requests
{
    /// <summary>
    /// A structured data explorer export narrowed to one search feature (or schema type) and one
    /// vocabulary format.
    /// </summary>
    public class SearchFeatureExportRequest : StructuredDataExplorerRequest
    {
        public string SearchFeature { get; set; }

        public VocabularyFormat Format { get; set; }
    }
}
