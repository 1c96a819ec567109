using System.Runtime.CompilerServices;

namespace Dalrotix.Analysers.StructuredData.SchemaOrg;

/// <summary>
/// Describes and manages logical grouping of schema.org definitions into layers.<br />
/// Schema layer files are available here: https://schema.org/docs/releases.html
/// </summary>
public static class LayerName
{
	/// <summary>
	/// Contains all historic schemas. Mostly types and properties that at one time were in one of the Pending definitions but were later retired for some reason. These are only stored for historic record. Types and properties in this section do not appear on schema.org pages.
	/// </summary>
	public const string Archived = "attic";

	/// <summary>
	/// This is the most current copy of the schema.org definitions. This file contains all future ideas, experiments, half-baked imports and so forth.  Things in this layer default to "hide from lookups", because they will undergo changes without notice until they are formally released.
	/// </summary>
	public const string Core = "core";

	/// <summary>
	/// The schema for the schema. This contains definitions for things like rdfs:Class and rdfs:Property. Most people won't ever need to bother with this file.
	/// </summary>
	public const string Meta = "meta";

	/// <summary>
	/// File containing types and properties that are, for the most part, settled in the sense that they do not undergo many revisions and that they are unlikely to get retired. However, the term "pending" conveys the idea that these are still not formally endorsed by the project, and adopters are therefore advised to take the exact usage of these terms into account.
	/// </summary>
	public const string Pending = "pending";
}
