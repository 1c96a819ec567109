using System.Text.Json;

namespace Dalrotix.Core.Accessibility.Aria;

/// <summary>
/// A declarative HTML element semantics rule.
/// </summary>
public sealed record HtmlElementRule(
	/// <summary>Disambiguates multiple rows for the same element under different <see cref="When"/> conditions.</summary>
	string Id,

	/// <summary>
	/// The element selector(s) this rule applies to.
	/// </summary>
	IReadOnlyList<string> Elements,

	/// <summary>
	/// Optional condition narrowing where the rule applies.
	/// </summary>
	HtmlElementCondition? When,

	/// <summary>
	/// The browser's default accessibility role for this element/condition.
	/// </summary>
	string? ImplicitRole,

	/// <summary>
	/// Default role to use when the element lacks an accessible name.
	/// </summary>
	string? ImplicitRoleWithoutName,

	/// <summary>
	/// Provenance of the implicit role.
	/// </summary>
	string? ImplicitSource,

	/// <summary>
	/// The ARIA states and properties (attributes) that come with the implicit role.
	/// </summary>
	string? AriaAttributesFromRole,

	/// <summary>
	/// When <see langword="true"/>, the element accepts <b>any</b> ARIA role.
	/// </summary>
	bool AnyRole,

	IReadOnlyList<string>? AllowedRoles,

	/// <summary>
	/// Maps a role to the ARIA attribute that is required when the element is given that role.
	/// </summary>
	IReadOnlyDictionary<string, string>? RoleRequiresAttribute,

	/// <summary>
	/// Roles that this element may take but that are not recommended.
	/// </summary>
	IReadOnlyList<string>? NotRecommendedRoles,

	/// <summary>
	/// When <see langword="true"/>, the element must not be given an accessible name.
	/// </summary>

	bool NamingProhibited,

	/// <summary>
	/// How ARIA states and properties with an <c>aria-</c> prefix are allowed on this element.
	/// </summary>
	HtmlAriaAllowance Aria,

	/// <summary>
	/// Optional set of other attributes that are also allowed.
	/// </summary>
	IReadOnlyList<string>? AlsoAllowedAttributes,

	/// <summary>
	/// Optional set of attributes that are never allowed on this element.
	/// </summary>
	IReadOnlyList<string>? ProhibitedAttributes,

	/// <summary>
	/// Optional set of attributes that are not recommended on this element.
	/// </summary>
	IReadOnlyList<string>? NotRecommendedAttributes)
{
	/// <summary>True when the element must NOT have a <c>role</c> attribute at all.</summary>
	public bool NoRole => !AnyRole && (AllowedRoles?.Count ?? 0) == 0 && (NotRecommendedRoles?.Count ?? 0) == 0;
}


/// <summary>Element-context condition embedded in an <see cref="HtmlElementRule"/>.</summary>
public sealed record HtmlElementCondition(
	bool? Href,
	IReadOnlyList<string> InputTypes,
	bool InvalidTypeMatches,
	bool? List,
	string? Alt,
	bool? MultipleOrSize,
	IReadOnlyList<HtmlElementContext> Context,
	IReadOnlyList<HtmlElementContext> NotContext);

/// <summary>
/// HTML-ARIA "aria" attribute allowance.
/// </summary>
/// <seealso cref="HtmlElementRule"></seealso>
public enum HtmlAriaAllowance
{
	/// <summary>
	/// Zero value, so an HtmlElementRule built or deserialized without an Aria value gets this
	/// member. Being the default, it should stay first.
	/// </summary>
	None,
	/// <summary>
	/// Members take implicit values 0 to 4 in declaration order. Inserting or reordering members
	/// changes the numbers of every member after it, which breaks any stored or compared numeric
	/// values.
	/// </summary>
	Deprecated,
	Restrained,
	Optional,
	NotAllowed
}
