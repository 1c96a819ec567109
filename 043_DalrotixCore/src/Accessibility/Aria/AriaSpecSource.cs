using System.Collections.Frozen;
using System.Text.Json;

namespace Dalrotix.Core.Accessibility.Aria;

/// <summary>
/// One of the external specifications referenced by the ARIA rules.
/// </summary>
/// <param name="Key">The key that identifies the specification.</param>
/// <param name="Title">Human-readable title, e.g. <c>"ARIA in HTML"</c>.</param>
/// <param name="Url">Link to the specification.</param>
/// <param name="Sections">Comma-separated list of section ids that are cited.</param>
public sealed record AriaSpecSource(
	string Key,
	string Title,
	string Url,
	string Sections);
