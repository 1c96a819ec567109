/*
 * Holds an id, one type string, and domain and range lists as plain strings, with no parsing or
 * derived fields of its own.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Analysers.StructuredData.SchemaOrg
{
    public sealed class SchemaType
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public List<string>? DomainIncludes { get; set; }
        public List<string>? RangeIncludes { get; set; }
    }
}
