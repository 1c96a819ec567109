/*
 * A plain string-based record of an id, a type, and domain and range name lists, with no behaviour
 * of its own.
 */
using System.Collections.Generic;

namespace Dalrotix.StructuredData.Schema
{
    public class SchemaType
    {
	    public string Id { get; set; }
	    public string Type { get; set; }
	    public List<string> DomainIncludes { get; set; }
		public List<string> RangeIncludes { get; set; }
    }
}
