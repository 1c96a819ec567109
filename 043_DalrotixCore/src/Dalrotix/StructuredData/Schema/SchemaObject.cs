/*
 * Base for schema entries read from the embedded JSON-LD data. Types starts as an empty list and
 * cannot be replaced, only filled.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.StructuredData.Schema
{
	public abstract class SchemaObject {
		protected SchemaObject()
		{
			Types = new List<string>();
		}
		
		#region public methods

		public string Comment { get; set; }

		public Uri Id { get; set; }

		public string Label { get; set; }

		public string Layer { get; set; }

		public List<string> Types { get; }
		#endregion
	}
}
