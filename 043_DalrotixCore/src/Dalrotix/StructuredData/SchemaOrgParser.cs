/*
 * Defines how strictly a property is validated, and the vocabulary markup formats.
 */
using Dalrotix.Common;
using Dalrotix.Common.Extensions;
using Dalrotix.StructuredData.Parser;

namespace Dalrotix.StructuredData {
    public enum ValidationConstraint {
        None,
        Required,
        Recommended
    }
    public enum VocabularyFormat {
        Microdata,
        JsonLD,
        Link
    }
}
