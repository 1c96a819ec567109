/*
 * Builds the semantics block of a schema field as a property map. Each setter writes one key and
 * returns the same object, so calls can be chained, and setting a key again overwrites it.
 */
using System.Collections.Generic;

namespace Dalrotix.Core.Google.DataStudio.Schemas
{
    public class Semantics
    {
        public Semantics SetConceptType(ConceptType type)
        {
            // Stores the concept type as its enum name in upper case.
            Properties["conceptType"] = type.ToString().ToUpperInvariant();
            return this;
        }

        public Semantics SetIsReaggregatable(bool value)
        {
            Properties["isReaggregatable"] = value;
            return this;
        }

        public IDictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }
}
