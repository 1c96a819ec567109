/*
 * Describes one property rule a validator checks, pairing the property name with its constraint
 * and data type and an optional callback for a custom check.
 */
using Dalrotix.StructuredData;
using System;

namespace Dalrotix.Core.StructuredData
{
    internal class ValidatorProperty
    {
        public bool Amp { get; set; }
        public string Name { get; set; }
        public ValidationConstraint Constraint { get; set; }
        public ValidationDataType DataType { get; set; }
        public string Thing { get; set; }
        public Action<StructuredDataObject, StructuredDataProperty> Validate { get; set; }
    }
}
