/*
 * Marks schema entries that are enumeration members, so the repository can index them separately.
 */
namespace Dalrotix.StructuredData.Schema
{
	public class SchemaEnumerationValue : SchemaObject {
	}
}
