/*
 * Declares the enums that reporting filters, columns, sorts and joins are built from. Each one is
 * tagged with JsonStringEnumMemberConverter, so JSON carries it as a string rather than a number.
 * Predicate's converter reads FieldDataType, PredicateOperator and PredicateConditionOperator
 * through JsonSerializer, and it writes them back with ToString, which gives member names.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json;
using Dalrotix.Json.Convertors;

namespace Dalrotix.WebsiteAuditor.Reporting;

/// <summary>
/// AuditTypeScopeAttribute.IsInScope compares these values by equality only, so All gets no special
/// handling there and matches only All.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<AuditTypeScope>))]
public enum AuditTypeScope
{
	All,
	Links,
	GoogleAnalytics,
	GoogleSearchConsole,
	Keywords,
	XmlSitemaps,
	Security,
	Frontend,
	FrontendChrome,
	International,
	Amp,
	JavaScript,
	Resources,
	MobileRendering,
	SiteSpeed,
	Accessibility,
	CodeCoverage,
	DuplicateContent,
	Readability,
	ReadabilityScores,
	Segments,
	Schema,
	Performance,
	PerformanceBudget,
	WebVitals,
	Crux,
	InternalChrome,
	Spelling,
	SEO,
	Social,
	UrlList,
	Crawler,
	UrlInspection
}

/// <summary>
/// Chooses how PredicateJsonConverter turns a predicate's JSON value into a CLR object and back:
/// Integer to int, Real to decimal, Boolean to bool, and every other type to a string.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<FieldDataType>))]
public enum FieldDataType
{
	None,
	Text,
	Integer,
	Real,
	Boolean,
	DateTime,
	Object
}

/// <summary>
/// And is member 0, so a Predicate or PredicateBlock that never sets its operator uses And.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<PredicateConditionOperator>))]
public enum PredicateConditionOperator
{
	And,
	Or
}

/// <summary>
/// Equal is member 0, so it is the operator left behind when a predicate's operator is never read.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<PredicateOperator>))]
public enum PredicateOperator
{
	Equal,
	DoesNotEqual,
	Contain,
	DoesNotContain,
	StartsWith,
	EndsWith,
	Empty,
	EmptyOrZero,
	GreaterThan,
	GreaterOrEqualTo,
	LessThan,
	LessOrEqualTo,
	In,
	NotIn,
	NotEmpty,
	Between,
	Regex,
	LessThanOrEmptyOrZero
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<ReportDisplayScope>))]
public enum ReportDisplayScope
{
	None, 
	Filters,
	All
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<ReportQueryType>))]
public enum ReportQueryType
{
	All,
	Internal,
	External,
	Resources
}

/// <summary>
/// ReportColumnAttribute falls back to All when it is given no URL scopes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<ReportUrlScope>))]
public enum ReportUrlScope
{
	All,
	Internal,
	External,
	Resource
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<SortOperator>))]
public enum SortOperator
{
	Asc,
	Desc,
}

/// <summary>
/// The members before None are numbered 0 to 10 by position, so inserting or reordering them
/// changes their numeric values.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<TableJoin>))]
[DefaultEnumValue(TableJoin.None)]
public enum TableJoin
{
	ResourceByParent,
	ResourceByUrl,
	ResourceByUrlWithParent,
	Link,
	CanonicalUrl,
	AlternativeAnnotation,
	HreflangAnnotation,
	UrlCookieInfo,
	GoogleSearchConsole,
	WappalyzerApplication,
	XmlSitemap,
	/// <summary>
	/// None is pinned to 999, so default(TableJoin) is ResourceByParent (0) and not None.
	/// </summary>
	None = 999
}
