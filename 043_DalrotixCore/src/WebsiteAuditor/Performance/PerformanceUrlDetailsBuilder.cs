/*
 * Builds the HTML for one URL's performance panel. The constructor loads the crawl's hints, and
 * BuildSections tests each Performance hint's predicates against the URL's column values. It then
 * groups the hints under their warning type name or under "Passed". Build queries the URL's
 * resources, adds the insight resources only when a shown insight hint needs a resource table, and
 * passes everything to Render. Render writes the Opportunities, Diagnostics and Passed accordions
 * in that order into one StringBuilder. Each hint is a title plus a content div that its renderer
 * fills and its caller closes.
 */
using Dalrotix.Core.Data;
using Dalrotix.Core.Hints;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utilities;
using Dalrotix.Core.Reports;
using Dalrotix.Core.Http;
using Dalrotix.Core.Uris;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.License.Abstractions;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Net;

namespace Dalrotix.Core.WebsiteAuditor.Performance;

/// <summary>
/// Serves a single URL. It keeps the session and the URL resource for Build, and it keeps the
/// crawl's hints, which the constructor fetches straight away.
/// </summary>
public class PerformanceUrlDetailsBuilder
{
	/// <summary>
	/// Read only by Build, for the two resource queries keyed on the URL's hash.
	/// </summary>
	private readonly ProcessDatabaseSession _processDatabaseSession;
	private readonly UrlResource _urlResource;
	/// <summary>
	/// Fetched once in the constructor and reused by every Sections call. The crawl object itself
	/// is not kept after construction.
	/// </summary>
	private readonly IEnumerable<Hint> _auditHints;

	public PerformanceUrlDetailsBuilder(
		WebsiteAuditCrawl websiteAuditCrawl,
		ProcessDatabaseSession processDatabaseSession,
		UrlResource urlResource,
		LicenseType licenseType)
	{
		_processDatabaseSession = processDatabaseSession;
		_urlResource = urlResource;
		// Constructing the builder already does the hint lookup, so a builder that is never built
		// still pays for loading the hints.
		_auditHints = AuditHints(websiteAuditCrawl, processDatabaseSession, licenseType);
	}
	
	internal static List<Hint> AuditHints(
		WebsiteAuditCrawl websiteAuditCrawl,
		IProcessDatabaseSession processDatabaseSession,
		LicenseType licenseType)
	{
		// The cache is loaded before the hints are fetched by the crawl's Id, and the two calls
		// keep that order.
		HintsClient.LoadCache(websiteAuditCrawl, processDatabaseSession, licenseType);

		// Returns the crawl's hints of every type and section. BuildSections narrows them to
		// Performance entries of HintType.Hint.
		return HintsClient.FetchAll(websiteAuditCrawl.Id);
	}

	/// <summary>
	/// Evaluates every hint again on each call; nothing is cached between calls.
	/// </summary>
	internal Dictionary<string, List<Hint>> Sections()
	{
		return BuildSections(_auditHints, _urlResource);	
	}

	/// <summary>
	/// Sections are built first because they decide whether the second, insight-only resource query
	/// runs at all.
	/// </summary>
	public string Build()
	{
		var sections = Sections();
		
		// All resources of this URL. The per-hint table renderers in the Opportunity and
		// Diagnostic switches filter this list.
		var resources = _processDatabaseSession.Query(new FetchResourcesByUrlIdQuery(_urlResource.UrlHash));
		
		// Example: if the only insight hint that uses a resource table sits under "Passed", the
		// query is skipped. An empty list is passed on instead, and the insight tables then find
		// no rows.
		var insightResources = NeedsInsightResources(sections)
			? _processDatabaseSession.Query(new FetchInsightResourcesByUrlIdQuery(_urlResource.UrlHash))
			: new List<FetchResourcesByUrlIdQuery.Resource>();

		return Render(sections, resources, insightResources!, _urlResource);
	}

	/// <summary>
	/// Renders the three hint sections (Opportunity / Diagnostic / Passed)
	/// from already-built data using the per-hint render functions.
	/// Pure: no DB access, no logging — only string building. Takes
	/// pre-loaded resources so callers cannot accidentally cause
	/// redundant queries.
	/// </summary>
	internal static string Render(
		Dictionary<string, List<Hint>> sections,
		List<FetchResourcesByUrlIdQuery.Resource> resources,
		List<FetchResourcesByUrlIdQuery.Resource> insightResources,
		UrlResource urlResource)
	{
		// The call order fixes the order of the sections in the output. Each section writes
		// nothing when it has no hints, so a URL with no hints gives an empty string.
		var html = new StringBuilder();
		BuildOpportunities(sections, resources, insightResources, urlResource, html);
		BuildDiagnostic(sections, resources, insightResources, urlResource, html);
		BuildPassed(sections, html);
		return html.ToString();
	}

	/// <summary>
	/// A hint counts as firing only when every predicate that was evaluated held. Firing hints are
	/// keyed by warning type, and all others go to "Passed".
	/// </summary>
	internal static Dictionary<string, List<Hint>> BuildSections(IEnumerable<Hint> auditHints, UrlResource urlResource)
	{
		// Only HintType.Hint entries are kept. They are sorted by title with ordinal comparison,
		// so every section list below is in title order and "Z" sorts before "a".
		var hints = auditHints
			.Where(h => h.Type == HintType.Hint)
			.OrderBy(h => h.Title, StringComparer.Ordinal);
		var sections = new Dictionary<string, List<Hint>>(StringComparer.Ordinal);

		// Maps UrlResource property names to getters. A predicate's Field that is not a key here
		// fails the whole hint.
		var columnGetters = FastReflection.GetAllPropertyGetters<UrlResource>();

		foreach (var hint in hints)
		{
			// Hints from any other section are dropped entirely and land in no section, not even
			// "Passed".
			if (!string.Equals(hint.Section, "Performance", StringComparison.Ordinal))
			{
				continue;
			}

			// Three states: null means nothing was evaluated, false means some predicate did not
			// hold, and true means each evaluated predicate held. A hint with no predicates stays
			// null and is filed as Passed.
			bool? passed = null;

			// Predicates are combined with AND. The loop stops at the first predicate whose result
			// is not true.
			foreach (var predicate in hint.Predicates)
			{
				try
				{
					// An unknown field ends the loop with passed false, so the hint is filed as
					// Passed without looking at its other predicates.
					if (!columnGetters.TryGetValue(predicate.Field, out var getter))
					{
						passed = false;
						break;
					}

					var columnValue = getter(urlResource);

					// The type later decides whether In, Equal and the zero checks read values as
					// enum member names. For a null column it is object, which never takes the
					// enum paths.
					var type = columnValue?.GetType() ?? typeof(object);
					if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
					{
						type = type.GetGenericArguments()[0];
					}

					// Stays null when the operator or data type matches no branch below. The check
					// after the switch treats null the same as false.
					bool? predicatePassed = null;

					// Empty and NotEmpty are decided before the null check, so they work on
					// null columns: null and "" both count as empty.
					if (predicate.PredicateOperator == PredicateOperator.Empty)
					{
						predicatePassed = string.IsNullOrEmpty(columnValue?.ToString());
					}
					else if (predicate.PredicateOperator == PredicateOperator.NotEmpty)
					{
						predicatePassed = !string.IsNullOrEmpty(columnValue?.ToString());
					}
					else
					{
						// The comparison operand as text. Each operator parses it as it needs: as
						// a decimal, int, bool, enum name or comma list.
						var predicateValue = predicate.Value?.ToString();

						// With a null column, only Empty and EmptyOrZero count as passed. Every comparison
						// operator fails.
						if (columnValue == null)
						{
							predicatePassed = predicate.PredicateOperator switch
							{
								PredicateOperator.Empty or PredicateOperator.EmptyOrZero => true,
								_ => false
							};
						}
						else
						{
							// Every comparison below works on the column's string form, so numeric
							// columns are parsed back from text through the extension methods.
							var columnString = columnValue.ToString()!;

							switch (predicate.PredicateOperator)
							{
								// Both sides go through ToDecimal. For example, a column of 2500
								// with GreaterThan and the value "2000" passes, while 2000 passes
								// only GreaterOrEqualTo.
								case PredicateOperator.GreaterOrEqualTo:
									predicatePassed = columnString.ToDecimal() >= predicateValue.ToDecimal();
									break;
								case PredicateOperator.GreaterThan:
									predicatePassed = columnString.ToDecimal() > predicateValue.ToDecimal();
									break;
								case PredicateOperator.LessOrEqualTo:
									predicatePassed = columnString.ToDecimal() <= predicateValue.ToDecimal();
									break;
								case PredicateOperator.LessThan:
									predicatePassed = columnString.ToDecimal() < predicateValue.ToDecimal();
									break;
								case PredicateOperator.Contain:
									// Contain and DoesNotContain both ignore case, so "GZIP"
									// contains "gzip".
									predicatePassed = columnString.IndexOf(predicateValue!, StringComparison.OrdinalIgnoreCase) > -1;
									break;
								case PredicateOperator.DoesNotContain:
									predicatePassed = !columnString.Contains(predicateValue!, StringComparison.OrdinalIgnoreCase);
									break;
								case PredicateOperator.StartsWith:
									predicatePassed = columnString.StartsWith(predicateValue!, StringComparison.OrdinalIgnoreCase);
									break;
								case PredicateOperator.EndsWith:
									predicatePassed = columnString.EndsWith(predicateValue!, StringComparison.OrdinalIgnoreCase);
									break;
								// The value holds "min-max". "10-20" gives 10 and 20, and columns
								// of 10, 15 or 20 pass because both ends are inclusive. A split
								// that does not give exactly two parts leaves predicatePassed
								// null, so the hint fails.
								case PredicateOperator.Between:
									var rangeValues = predicateValue!.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
									if (rangeValues.Length == 2)
									{
										var minValue = rangeValues[0].ToDecimal();
										var maxValue = rangeValues[1].ToDecimal();
										var currentValue = columnString.ToDecimal();
										predicatePassed = currentValue >= minValue && currentValue <= maxValue;
									}
									break;
								// The value is a comma list, parsed according to the predicate's
								// data type. In and NotIn differ only in whether the membership
								// test is negated.
								case PredicateOperator.In:
								case PredicateOperator.NotIn:
									var inValues = predicateValue!.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

									// For an Integer predicate on an enum column the list holds
									// member names. Otherwise each entry is parsed as an invariant
									// int, and entries that do not parse are dropped silently, so
									// "1, x, 3" becomes {1, 3}.
									if (predicate.DataType == FieldDataType.Integer)
									{
										var intSet = new HashSet<int>();
										// An enum type's BaseType is System.Enum, which is how
										// enum columns are recognised here and in the branches
										// further down.
										if (type == typeof(Enum) || type.BaseType == typeof(Enum))
										{
											// Parse by names
											foreach (var v in inValues)
											{
												var namePart = v.Trim();
												if (!string.IsNullOrEmpty(namePart))
												{
													// Enum.Parse is case-sensitive and throws on a name
													// the enum lacks. The catch below then skips this
													// predicate.
													var enumValue = Enum.Parse(type, namePart);
													intSet.Add((int)enumValue);
												}
											}
										}
										else
										{
											// Parse by numeric ints
											foreach (var v in inValues)
											{
												var trimmed = v.Trim();
												if (!string.IsNullOrEmpty(trimmed) && int.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, out int intVal))
												{
													intSet.Add(intVal);
												}
											}
										}

										// An enum column is compared by its underlying int
										// value, any other column by its string form.
										var columnInt = (type == typeof(Enum) || type.BaseType == typeof(Enum)) ? Convert.ToInt32(columnValue, CultureInfo.InvariantCulture) : columnString.ToInt();
										if (predicate.PredicateOperator == PredicateOperator.In)
										{
											predicatePassed = intSet.Contains(columnInt);
										}
										else
										{
											predicatePassed = !intSet.Contains(columnInt);
										}
									}
									else if (predicate.DataType == FieldDataType.Real)
									{
										// Same list handling with decimals. Decimal equality
										// ignores trailing zeros, so an entry of 1.0 matches a
										// column that parses to 1.
										var decimalSet = new HashSet<decimal>();
										foreach (var v in inValues)
										{
											var trimmed = v.Trim();
											if (!string.IsNullOrEmpty(trimmed) && decimal.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture, out decimal decVal))
											{
												decimalSet.Add(decVal);
											}
										}
										
										if (predicate.PredicateOperator == PredicateOperator.In)
										{
											predicatePassed = decimalSet.Contains(columnString.ToDecimal());
										}
										else
										{
											predicatePassed = !decimalSet.Contains(columnString.ToDecimal());
										}
									}
									else 
									{
										// String or other => exact-match set
										var stringSet = new HashSet<string>(StringComparer.Ordinal);
										// Entries are trimmed and compared ordinally, so case
										// matters here, unlike Contain or a Text Equal: a column
										// of "GZIP" is not In "gzip".
										foreach (var v in inValues)
										{
											var trimmed = v.Trim();
											if (!string.IsNullOrEmpty(trimmed))
											{
												stringSet.Add(trimmed);
											}
										}
										
										if (predicate.PredicateOperator == PredicateOperator.In)
										{
											predicatePassed = stringSet.Contains(columnString);
										}
										else
										{
											predicatePassed = !stringSet.Contains(columnString);
										}
									}
									break;
								case PredicateOperator.NotEmpty:
									predicatePassed = !string.IsNullOrEmpty(columnString);
									break;
								case PredicateOperator.Empty:
									predicatePassed = string.IsNullOrEmpty(columnString);
									break;
								// Passes for an empty column, for zero, or for a value below the
								// limit. With a limit of "100", the columns "0" and "50" pass and
								// "150" fails.
								case PredicateOperator.LessThanOrEmptyOrZero:
									if (string.IsNullOrEmpty(columnString))
									{
										predicatePassed = true;
										break;
									}
									
									if (predicate.DataType == FieldDataType.Integer)
									{
										// Special handling for integer types, including enums
										if (type == typeof(Enum) || type.BaseType == typeof(Enum))
										{
											// For enum types, parse both values and compare the integer values
											var limitValue = Enum.Parse(type, predicateValue!);
											var enumValue = Enum.Parse(type, columnString);
											// An enum column passes when its underlying value is 0
											// or lies below the underlying value of the named
											// limit member.
											predicatePassed = (int)enumValue == 0 || (int)enumValue < (int)limitValue;
										}
										else
										{
											// For regular integer types, zero as int, then below the limit as the fallback compares
											predicatePassed = columnString.ToInt() == 0 || columnString.ToDecimal() < predicateValue.ToDecimal();
										}
									}
									else if (predicate.DataType == FieldDataType.Real)
									{
										predicatePassed = columnString.ToDecimal() == 0 || columnString.ToDecimal() < predicateValue.ToDecimal();
									}
									
									// Integer and Real have decided by now. Any other data type
									// falls through to a plain less-than test, where an empty
									// column still passed above but zero passes only when it is
									// below the limit.
									if (predicatePassed is not null)
									{
										break;
									}
									
									predicatePassed = columnString.ToDecimal() < predicateValue.ToDecimal();
									break;
								// Passes for an empty or zero column; a null column already passed
								// earlier. For data types other than Integer and Real the result
								// stays null and the hint fails.
								case PredicateOperator.EmptyOrZero:
									if (string.IsNullOrEmpty(columnString))
									{
										predicatePassed = true;
										break;
									}
									
									if (predicate.DataType == FieldDataType.Integer)
									{
										// Special handling for integer types, including enums
										if (type == typeof(Enum) || type.BaseType == typeof(Enum))
										{
											// For enum types, try to parse the actual enum value and compare the integer value
											_ = Enum.Parse(type, predicateValue!);
											// The parsed predicate value is discarded, so only the
											// column's member value decides, by comparing it with
											// 0. An invalid name on either side throws, and the
											// predicate is then skipped.
											var enumValue = Enum.Parse(type, columnString);
											predicatePassed = (int)enumValue == 0;
										}
										else
										{
											// For regular integer types, parse as int
											predicatePassed = columnString.ToInt() == 0;
										}
									}
									else if (predicate.DataType == FieldDataType.Real)
									{
										predicatePassed = columnString.ToDecimal() == 0;
									}
									break;
								// Integer enums compare member values parsed from names, Integer
								// otherwise compares ToInt results, Real compares decimals,
								// Boolean uses ToBool and Text ignores case. Any other data type
								// leaves the result null.
								case PredicateOperator.Equal:
								case PredicateOperator.DoesNotEqual:
									// Equal and DoesNotEqual both fail on an empty column, so
									// DoesNotEqual does not pass just because a value is missing.
									if (string.IsNullOrEmpty(columnString))
									{
										predicatePassed = false;
									}
									else if (predicate.DataType == FieldDataType.Integer)
									{
										// For integer types, check if this might be an enum
										if (type == typeof(Enum) || type.BaseType == typeof(Enum))
										{
											// For enum types, try to parse both values as the enum type and compare the integer values
											var enumValue1 = Enum.Parse(type, predicateValue!);
											var enumValue2 = Enum.Parse(type, columnString);
											if (predicate.PredicateOperator == PredicateOperator.Equal)
											{
												predicatePassed = (int)enumValue1 == (int)enumValue2;	
											}
											else
											{
												predicatePassed = (int)enumValue1 != (int)enumValue2;
											}
										}
										else
										{
											// Regular integer comparison
											if (predicate.PredicateOperator == PredicateOperator.Equal)
											{
												predicatePassed = columnString.ToInt() == predicateValue.ToInt();
											}
											else
											{
												predicatePassed = columnString.ToInt() != predicateValue.ToInt();
											}
										}
									}
									else if (predicate.DataType == FieldDataType.Real )
									{
										if (predicate.PredicateOperator == PredicateOperator.Equal)
										{
											predicatePassed = columnString.ToDecimal() == predicateValue.ToDecimal();
										}
										else
										{
											predicatePassed = columnString.ToDecimal() != predicateValue.ToDecimal();
										}
									}
									else if (predicate.DataType == FieldDataType.Boolean)
									{
										if (predicate.PredicateOperator == PredicateOperator.Equal)
										{
											predicatePassed = columnString.ToBool() == predicateValue.ToBool();
										}
										else
										{
											predicatePassed = columnString.ToBool() != predicateValue.ToBool();
										}
									}
									else if (predicate.DataType == FieldDataType.Text)
									{
										if (predicate.PredicateOperator == PredicateOperator.Equal)
										{
											predicatePassed = columnString.Equals(predicateValue, StringComparison.OrdinalIgnoreCase);
										}
										else
										{
											predicatePassed = !columnString.Equals(predicateValue, StringComparison.OrdinalIgnoreCase);
										}
									}
									break;
							}
						}
					}

					// A null result, from an unsupported operator and data type pair, fails the
					// same as false and files the hint as Passed.
					if (predicatePassed != true)
					{
						passed = false;
						break;
					}

					// Reached only for true. The hint is marked as firing so far, and the loop
					// goes on to the next predicate.
					if (predicatePassed == true)
					{
						passed = true;
					}
				}
				catch (Exception)
				{
					// A predicate that throws, such as one with an unknown enum name, is skipped
					// and leaves passed as it was. If every predicate throws, passed stays null
					// and the hint goes to Passed.
					continue;
				}
			}

			// A firing hint is filed under its warning type name, such as "Opportunity",
			// "Diagnostic" or "Insight", which the Build methods look up by these exact strings.
			// Example: predicates A true and B false file the hint under "Passed".
			string sectionType = passed is true ? hint.WarningType.ToString() : "Passed";
			
			// Lists are created on first use, so a key exists only when its section holds at least
			// one hint.
			if (!sections.ContainsKey(sectionType))
			{
				sections.Add(sectionType, new List<Hint>());
			}

			sections[sectionType].Add(hint);
		}
		
		return sections;
	}

	/// <summary>
	/// Writes the accordion title with a coloured icon: green when passed, orange for Opportunity,
	/// blue for any other type. It then opens the content div with the description and leaves it
	/// open for the caller to fill and close.
	/// </summary>
	private static void AddHintTitleAndDescription(Hint hint, StringBuilder html, bool passed = false)
	{
		html.AppendLine("<div class=\"title cleared\">");
		
		if (passed)
		{
			html.AppendLine("<i class=\"green circle icon\"></i> ");
		}
		else if (hint.WarningType == HintWarningType.Opportunity)
		{
			html.AppendLine("<i class=\"orange circle icon\"></i> ");
		}
		else
		{
			html.AppendLine("<i class=\"blue circle icon\"></i> ");
		}
		
		html.AppendLine($"<i class=\"dropdown icon right floated\"></i> {hint.Title}</div>");
		html.AppendLine($"<div class=\"content\">{hint.Description}");
	}

	/// <summary>
	/// Writes nothing when the "Opportunity" key is missing or its list is empty. Otherwise it
	/// writes a heading table and one accordion with an entry per hint, in the section's title
	/// order.
	/// </summary>
	private static void BuildOpportunities(
		Dictionary<string, List<Hint>> sections,
		List<FetchResourcesByUrlIdQuery.Resource> resources,
		List<FetchResourcesByUrlIdQuery.Resource> insightResources,
		UrlResource urlResource,
		StringBuilder html)
	{
		// Get hints from sections and check for null
		if (!sections.TryGetValue("Opportunity", out var opportunities))
		{
			return;
		}
		
		if (opportunities.Count == 0)
		{
			return;
		}

		html.AppendLine("<table class='ui table attached'><thead><tr><th>Opportunities</th></tr></thead>");
		html.AppendLine("<tbody>");
		html.AppendLine("<tr><td><p>The suggestions below highlight opportunities for you to help your page load faster. " +
		                "Click on each one for more information.</p></td></tr>");
		html.AppendLine("</tbody></table>");

		html.AppendLine("<div class=\"ui styled fluid accordion attached\">");
		
		foreach (var hint in opportunities)
		{
			// Known Ids get their own table renderer. Each case appends the closing tag for the
			// content div that AddHintTitleAndDescription left open.
			switch (hint.Id)
			{
				case "MinifyCss":
					MinifyCss(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "MinifyJavaScript":
					MinifyJs(hint, resources, html);
					html.AppendLine("</div>");
					break;

				case "EliminateRenderBlockingResources":
					EliminateRenderBlockingResources(hint, resources, html);
					html.AppendLine("</div>");
					break;

				case "EnableTextCompression":
					EnableTextCompression(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "EfficientlyEncodeImages":
					EfficientlyEncodeImages(hint, resources, html);
					html.AppendLine("</div>");
					break;

				case "ImagesWithoutDimensions":
					ImagesWithoutDimensions(hint, resources, html);
					html.AppendLine("</div>");
					break;
				
				case "ProperlySizeImages":
					ProperlySizeImages(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "DeferOffscreenImages":
					DeferOffscreenImages(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "ServeImagesInNextGenFormats":
					ServeImagesInNextGenFormats(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "UseVideoFormatsForAnimatedContent":
					UseVideoFormatsForAnimatedContent(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "UnusedCSS":
					UnusedCSS(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				case "UnusedJavaScript":
					UnusedJavaScript(hint, resources, html);
					html.AppendLine("</div>");
					break;
					
				// An unknown Id is rendered only when it requires performance insights, and then
				// through the insight renderer. Otherwise the hint is left out of the accordion
				// without a trace.
				default:
					if (hint.RequiresPerformanceInsights)
					{
						InsightHint(hint, urlResource, insightResources, html);
						html.AppendLine("</div>");
					}
					break;
			}
		}

		// Closes the accordion div opened before the loop.
		html.AppendLine("</div>");
	}

	/// <summary>
	/// Passed hints show their title and description with the green icon, and never a resource
	/// table.
	/// </summary>
	private static void BuildPassed(Dictionary<string, List<Hint>> sections, StringBuilder html)
	{
		// Get hints from sections and check for null
		if (!sections.TryGetValue("Passed", out var passed))
		{
			return;
		}
		
		if (passed.Count == 0)
		{
			return;
		}

		html.AppendLine("<table class='ui table attached'><thead><tr><th>Passed Audits</th></tr></thead>");
		html.AppendLine("<tbody>");
		html.AppendLine("<tr><td><p>The suggestions below all passed which means " +
		                "that no further work is needed in these areas. " +
		                "Click on each one for more information.</p></td></tr>");
		html.AppendLine("</tbody></table>");

		html.AppendLine("<div class=\"ui styled fluid attached accordion\">");

		foreach (var hint in passed)
		{
			AddHintTitleAndDescription(hint, html, passed: true);
			html.AppendLine("</div>");
		}

		html.AppendLine("</div>");
	}

	/// <summary>
	/// Takes the merged list from DiagnosticHints, so insight hints appear here among the
	/// diagnostics in title order.
	/// </summary>
	private static void BuildDiagnostic(
		Dictionary<string, List<Hint>> sections,
		List<FetchResourcesByUrlIdQuery.Resource> resources,
		List<FetchResourcesByUrlIdQuery.Resource> insightResources,
		UrlResource urlResource,
		StringBuilder html)
	{
		var diagnostics = DiagnosticHints(sections);

		if (diagnostics.Count == 0)
		{
			return;
		}

		html.AppendLine("<table class='ui table attached'><thead><tr><th>Diagnostics</th></tr></thead>");
		html.AppendLine("<tbody>");
		html.AppendLine("<tr><td><p>The suggestions below highlight issues which may inhibit performance. " +
		                "Click on each one for more information.</p></td></tr>");
		html.AppendLine("</tbody></table>");

		html.AppendLine("<div class=\"ui styled fluid attached accordion\">");

		foreach (var hint in diagnostics)
		{
			// Ids without a dedicated renderer fall to the insight renderer only when they require
			// performance insights; others are skipped.
			switch (hint.Id)
			{
				case "EnsureTextRemainsVisibleDuringWebFontLoad":
					EnsureTextRemainsVisibleDuringWebFontLoad(hint, html);
					html.AppendLine("</div>");
					break;

				case "ServeStaticAssetsWithAnEfficientCachePolicy":
					ServeStaticAssetsWithAnEfficientCachePolicy(hint, resources, html);
					html.AppendLine("</div>");
					break;

				case "AvoidEnormousNetworkPayloads":
					AvoidEnormousNetworkPayloads(hint, resources, html);
					html.AppendLine("</div>");
					break;

				case "DomExceedsMaximumNodeDepth":
					DomExceedsMaximumNodeDepth(hint, html);
					html.AppendLine("</div>");
					break;

				case "DomExceedsMaximumNodeWidth":
					DomExceedsMaximumNodeWidth(hint, html);
					html.AppendLine("</div>");
					break;

				case "DomExceedsMaximumTotalNodes":
					DomExceedsMaximumTotalNodes(hint, html);
					html.AppendLine("</div>");
					break;

				default:
					if (hint.RequiresPerformanceInsights)
					{
						InsightHint(hint, urlResource, insightResources, html);
						html.AppendLine("</div>");
					}
					break;
			}
		}

		html.AppendLine("</div>");
	}

	/// <summary>
	/// The Ids for which InsightResourceTable has a case. NeedsInsightResources reads this set, so
	/// an Id added there without being added here may find its insight resources never loaded.
	/// </summary>
	private static readonly HashSet<string> ResourceTableHintIds = new(StringComparer.Ordinal)
	{
		"RenderBlockingRequests",
		"ReduceUnminifiedCss",
		"ReduceUnminifiedJavaScript",
		"LegacyJavaScript",
		"FontDisplayBlocksText",
		"UseHTTP2ForItsOwnResources"
	};

	/// <summary>
	/// True when a non-Passed section holds a hint that needs insights and whose Id is in the set.
	/// Example: a LegacyJavaScript insight hint under "Passed" gives false, and the same hint under
	/// "Insight" gives true.
	/// </summary>
	internal static bool NeedsInsightResources(Dictionary<string, List<Hint>> sections)
	{
		return sections.Any(s => !string.Equals(s.Key, "Passed", StringComparison.Ordinal)
		                         && s.Value.Any(h => h.RequiresPerformanceInsights && ResourceTableHintIds.Contains(h.Id)));
	}

	// Diagnostic hints merged with the insight hints that need performance insights, sorted by title.
	private static List<Hint> DiagnosticHints(Dictionary<string, List<Hint>> sections)
	{
		// A missing "Diagnostic" key leaves diagnostics null, which the ?? below replaces with an
		// empty list.
		sections.TryGetValue("Diagnostic", out var diagnostics);

		// Without insight hints that need performance insights, the diagnostic list is returned as
		// it is. It is already in title order from BuildSections, and it may be the same list
		// instance that is held in sections.
		if (!sections.TryGetValue("Insight", out var insights)
		    || !insights.Any(h => h.RequiresPerformanceInsights))
		{
			return diagnostics ?? new List<Hint>();
		}

		// Otherwise both lists are joined and sorted by title again, so insight hints interleave:
		// diagnostics "B" and "D" with insight "C" give "B", "C", "D".
		return (diagnostics ?? new List<Hint>())
			.Concat(insights.Where(h => h.RequiresPerformanceInsights))
			.OrderBy(h => h.Title, StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>
	/// Renders an insight hint in three parts. First the title, then an optional two-column table
	/// of this URL's own values for the hint's Columns, then a resource table chosen by its Id.
	/// </summary>
	private static void InsightHint(
		Hint hint,
		UrlResource urlResource,
		List<FetchResourcesByUrlIdQuery.Resource> insightResources,
		StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html, passed: false);

		var getters = FastReflection.GetAllPropertyGetters<UrlResource>();
		// A null Columns list counts as empty, and names that are not UrlResource properties are
		// dropped. A hint without readable columns gets no value table.
		var columns = (hint.Columns ?? new List<string>()).Where(getters.ContainsKey).ToList();

		if (columns.Count > 0)
		{
			html.AppendLine("<table class=\"ui celled table compact\">");
			html.AppendLine("<tbody>");

			foreach (var columnName in columns)
			{
				// The label comes from the lazily built display-name map and falls back to the raw
				// property name.
				var displayName = ColumnDisplayNames.Value.TryGetValue(columnName, out var labelText)
					? labelText
					: columnName;

				html.AppendLine("<tr>");
				html.AppendLine($"<td class=\"collapsing\">{WebUtility.HtmlEncode(displayName)}</td>");
				// FormatValue output is already HTML-encoded where it needs to be. ng-non-bindable
				// keeps AngularJS from evaluating braces in the value.
				html.AppendLine($"<td ng-non-bindable>{FormatValue(getters[columnName](urlResource))}</td>");
				html.AppendLine("</tr>");
			}

			html.AppendLine("</tbody>");
			html.AppendLine("</table>");
		}

		// Unknown Ids, or Ids whose filter matches no resource, add nothing here.
		InsightResourceTable(hint.Id, insightResources, html);
	}

	/// <summary>
	/// Doubles, floats and decimals show at most three decimals in invariant culture, so 1.23456
	/// becomes "1.235" and 2.0 becomes "2". Other formattable values such as ints, dates or enums
	/// use invariant culture and are HTML-encoded, as is any other value's ToString. Null shows
	/// "--".
	/// </summary>
	internal static string FormatValue(object? value) => value switch
	{
		null => "--",
		bool b => b ? "Yes" : "No",
		double d => d.ToString("0.###", CultureInfo.InvariantCulture),
		float f => f.ToString("0.###", CultureInfo.InvariantCulture),
		decimal m => m.ToString("0.###", CultureInfo.InvariantCulture),
		IFormattable formattable => WebUtility.HtmlEncode(formattable.ToString(null, CultureInfo.InvariantCulture)),
		_ => WebUtility.HtmlEncode(value.ToString())
	};

	/// <summary>
	/// Most cases keep rows whose metric is positive and sort them largest first. The ?? 0 &gt; 0
	/// filter drops null metrics, which lets the value lambdas read .Value. The HTTP case lists
	/// resources flagged NotOnModernHttp, in ordinal URL order.
	/// </summary>
	private static void InsightResourceTable(string hintId, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		switch (hintId)
		{
			case "RenderBlockingRequests":
				// Savings are rounded to whole milliseconds with the default to-even rule, so 12.5
				// shows as 12 and 13.5 as 14.
				ResourceTable(
					resources.Where(r => (r.PotentialRenderBlockingSavings ?? 0) > 0).OrderByDescending(r => r.PotentialRenderBlockingSavings),
					html,
					("Savings (ms)", r => FormatValue(Math.Round(r.PotentialRenderBlockingSavings!.Value, 0))));
				break;

			case "ReduceUnminifiedCss":
				ResourceTable(
					resources.Where(r => r.ContentType == ContentType.CSS && (r.UnminifiedWastedBytes ?? 0) > 0).OrderByDescending(r => r.UnminifiedWastedBytes),
					html,
					("Wasted Bytes", r => FormatValue(r.UnminifiedWastedBytes)));
				break;

			case "ReduceUnminifiedJavaScript":
				ResourceTable(
					resources.Where(r => r.ContentType == ContentType.Javascript && (r.UnminifiedWastedBytes ?? 0) > 0).OrderByDescending(r => r.UnminifiedWastedBytes),
					html,
					("Wasted Bytes", r => FormatValue(r.UnminifiedWastedBytes)));
				break;

			case "LegacyJavaScript":
				ResourceTable(
					resources.Where(r => (r.LegacyJavaScriptWastedBytes ?? 0) > 0).OrderByDescending(r => r.LegacyJavaScriptWastedBytes),
					html,
					("Wasted Bytes", r => FormatValue(r.LegacyJavaScriptWastedBytes)),
					("Signals", r => FormatValue(r.LegacyJavaScriptSignals)));
				break;

			case "FontDisplayBlocksText":
				ResourceTable(
					resources.Where(r => (r.FontDisplayWastedMs ?? 0) > 0).OrderByDescending(r => r.FontDisplayWastedMs),
					html,
					("Wasted (ms)", r => FormatValue(Math.Round(r.FontDisplayWastedMs!.Value, 0))));
				break;

			case "UseHTTP2ForItsOwnResources":
				ResourceTable(
					resources.Where(r => r.NotOnModernHttp == true).OrderBy(r => r.Url, StringComparer.Ordinal),
					html,
					("HTTP Protocol Version", r => FormatValue(r.HttpProtocol)));
				break;
		}
	}

	/// <summary>
	/// Writes a URL column, then one column per header and value pair in the order given, then the
	/// Refs link. The value lambdas must return ready HTML, as FormatValue does; headers are
	/// written as they are.
	/// </summary>
	private static void ResourceTable(
		IEnumerable<FetchResourcesByUrlIdQuery.Resource> rows,
		StringBuilder html,
		params (string Header, Func<FetchResourcesByUrlIdQuery.Resource, string> Value)[] columns)
	{
		// Materialised once so the empty check and the row loop do not run the query twice. With
		// no rows nothing is written, not even the header row.
		var list = rows.ToList();
		if (list.Count == 0)
		{
			return;
		}

		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");

		foreach (var (header, _) in columns)
		{
			html.AppendLine($"<th class=\"collapsing\">{header}</th>");
		}

		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in list)
		{
			var encodedUrl = WebUtility.HtmlEncode(resource.Url);
			html.AppendLine("<tr>");
			html.AppendLine($"<td ng-non-bindable><div class=\"contain\"><span class=\"truncated-url\" title=\"{encodedUrl}\">{encodedUrl}</span></div></td>");
			foreach (var (_, value) in columns)
			{
				html.AppendLine($"<td class=\"collapsing\" ng-non-bindable>{value(resource)}</td>");
			}
			// Passes this resource's UrlHash to the filtered URL list report as
			// resourceParentUrlHash. The link text is the incoming reference count in invariant
			// culture.
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");
		html.AppendLine("</table>");
	}

	/// <summary>
	/// Title and description only; this hint has no table. The two DomExceeds methods below work
	/// the same way.
	/// </summary>
	private static void DomExceedsMaximumTotalNodes(Hint hint, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
	}

	private static void DomExceedsMaximumNodeWidth(Hint hint, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
	}

	private static void DomExceedsMaximumNodeDepth(Hint hint, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
	}

	/// <summary>
	/// Lists resources with a TotalBytes of at least 50, largest first. A null TotalBytes fails the
	/// lifted comparison, so the .Value below always has a value. The table is written even when it
	/// has no rows.
	/// </summary>
	private static void AvoidEnormousNetworkPayloads(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
		
		var bigResources = resources
			.Where(r => r.TotalBytes >= 50)
			.OrderByDescending(r => r.TotalBytes);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Size (Kb)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in bigResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{resource.TotalBytes!.Value}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	/// <summary>
	/// Encodes the URL once and uses it both as the tooltip and as the visible truncated text. The
	/// wrapping div carries ng-non-bindable so AngularJS does not evaluate braces in it.
	/// </summary>
	private static string WriteUrl(string url)
	{
		var encodedUrl = WebUtility.HtmlEncode(url);
		return $"<div class=\"contain\" ng-non-bindable><span class=\"truncated-url\" title=\"{encodedUrl}\"" +
		       $" class=\"truncated-url\">{encodedUrl}</span></div>";
	}

	/// <summary>
	/// Lists downloaded resources whose lifetime is unset or under 31536000 seconds (365 × 86400),
	/// longest first. Nulls sort last in a descending order, so 86400, null and 3600 print as
	/// 86400, 3600, Not Set.
	/// </summary>
	private static void ServeStaticAssetsWithAnEfficientCachePolicy(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		var cachedResources = resources
			.Where(r => (r.Downloaded == true) && (r.CachePolicy is null || r.CachePolicy < 31536000))
			.OrderByDescending(r => r.CachePolicy);
		
		// Do not output this section if there are no resources to show
		if (!cachedResources.Any())
		{
			return;
		}
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Expires (seconds)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in cachedResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			
			if (resource.CachePolicy is not null)
			{
				html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{resource.CachePolicy.Value}</td>");
			}
			else
			{
				html.AppendLine("<td class=\"collapsing\">Not Set</td>");
			}
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	private static void EnsureTextRemainsVisibleDuringWebFontLoad(Hint hint, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
	}

	/// <summary>
	/// The same rows as the RenderBlockingRequests insight table: positive savings, largest first,
	/// rounded to whole milliseconds with the to-even rule. Here the table is written even when it
	/// is empty.
	/// </summary>
	private static void EliminateRenderBlockingResources(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
		
		var renderBlockingResources = resources
			.Where(r => (r.PotentialRenderBlockingSavings ?? 0) > 0)
			.OrderByDescending(r => r.PotentialRenderBlockingSavings);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Savings (ms)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in renderBlockingResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{Math.Round(resource.PotentialRenderBlockingSavings!.Value, 0)}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	/// <summary>
	/// CSS resources with a positive WastedPercentage, highest first. The percentage is rounded to
	/// one decimal with the to-even rule, so 12.25 shows as 12.2%. The byte columns print as
	/// stored, and blank when null.
	/// </summary>
	private static void UnusedCSS(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
		
		var unusedCss = resources
			.Where(r => r.ContentType == ContentType.CSS && (r.WastedPercentage ?? 0) > 0)
			.OrderByDescending(r => r.WastedPercentage);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Total Bytes</th>");
		html.AppendLine("<th class=\"collapsing\">Wasted Bytes</th>");
		html.AppendLine("<th class=\"collapsing\">Wasted Percentage</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in unusedCss)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.WastedBytes}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{Math.Round(resource.WastedPercentage!.Value, 1)}%</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	/// <summary>
	/// The same as UnusedCSS but for JavaScript resources: positive WastedPercentage, highest
	/// first, rounded to one decimal.
	/// </summary>
	private static void UnusedJavaScript(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		AddHintTitleAndDescription(hint, html);
		
		var unusedJs = resources
			.Where(r => r.ContentType == ContentType.Javascript && (r.WastedPercentage ?? 0) > 0)
			.OrderByDescending(r => r.WastedPercentage);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Total Bytes</th>");
		html.AppendLine("<th class=\"collapsing\">Wasted Bytes</th>");
		html.AppendLine("<th class=\"collapsing\">Wasted Percentage</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in unusedJs)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.WastedBytes}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{Math.Round(resource.WastedPercentage!.Value, 1)}%</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	/// <summary>
	/// Only CSS resources flagged IsMinified == false are listed, so a null flag is left out. Rows
	/// are in ordinal URL order.
	/// </summary>
	private static void MinifyCss(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		var unminfiedCssResources = resources
			.Where(r => r.ContentType == ContentType.CSS && r.IsMinified == false)
			.OrderBy(r => r.Url, StringComparer.Ordinal);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in unminfiedCssResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	/// <summary>
	/// The same rule for JavaScript: only IsMinified == false is listed, and a null flag is left
	/// out. Rows are in ordinal URL order.
	/// </summary>
	private static void MinifyJs(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		var unminfiedJsResources = resources
			.Where(r => r.ContentType == ContentType.Javascript && r.IsMinified == false)
			.OrderBy(r => r.Url, StringComparer.Ordinal);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in unminfiedJsResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}
	
	private static void EnableTextCompression(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		// resources that can be compressed according to
		// https://developers.google.com/speed/docs/insights/EnableCompression#examples
		var textResources = new List<ContentType>
		{
			ContentType.AMP, ContentType.HTML, ContentType.CSS, ContentType.Javascript, ContentType.Json, ContentType.SVG
		};

		// A resource qualifies when its Compression is null or None. Its TotalBytes prints as
		// stored.
		var uncompressedResources = resources
			.Where(r => textResources.Contains(r.ContentType) && (r.Compression is null || r.Compression == Compression.None))
			.OrderByDescending(r => r.EncodingImageSaving);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Size (kB)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in uncompressedResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}
	
	/// <summary>
	/// Image resources with a positive EncodingImageSaving, largest saving first. Size and saving
	/// print as stored.
	/// </summary>
	private static void EfficientlyEncodeImages(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		var unencodedResources = resources
			.Where(r => r.ContentType == ContentType.Image && (r.EncodingImageSaving ?? 0) > 0)
			.OrderByDescending(r => r.EncodingImageSaving);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Size (kB)</th>");
		html.AppendLine("<th class=\"collapsing\">Savings (kB)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in unencodedResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.EncodingImageSaving}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	private static void ProperlySizeImages(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		// && sits outside the is-pattern, so a resource needs one of the listed image sources and
		// IsScaledImage true. The dimension columns print as stored, and blank when null.
		var oversizedResources = resources
			.Where(r => r.Source is UriSource.ImageTag or UriSource.AMPImageTag or UriSource.StyleSheetImage or UriSource.PictureTag
				or UriSource.ImageSrcSet or UriSource.PictureSrcSet or UriSource.ScriptImage
			            && r.IsScaledImage == true)
			.OrderBy(r => r.Url, StringComparer.Ordinal);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Natural Height</th>");
		html.AppendLine("<th class=\"collapsing\">Natural Width</th>");
		html.AppendLine("<th class=\"collapsing\">Client Height</th>");
		html.AppendLine("<th class=\"collapsing\">Client Width</th>");
		html.AppendLine("<th class=\"collapsing\">Attribute Height</th>");
		html.AppendLine("<th class=\"collapsing\">Attribute Width</th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in oversizedResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.NaturalHeight}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.NaturalWidth}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.ClientHeight}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.ClientWidth}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.AttributeHeight}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.AttributeWidth}</td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}
	
	private static void ImagesWithoutDimensions(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		// The same image-source pattern as ProperlySizeImages, with MissingDimensions true instead
		// of IsScaledImage. Rows are in ordinal URL order.
		var unsizedResources = resources
			.Where(r => r.Source is UriSource.ImageTag or UriSource.AMPImageTag or UriSource.StyleSheetImage or UriSource.PictureTag
				or UriSource.ImageSrcSet or UriSource.PictureSrcSet or UriSource.ScriptImage
			            && r.MissingDimensions == true)
			.OrderBy(r => r.Url, StringComparer.Ordinal);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Natural Height</th>");
		html.AppendLine("<th class=\"collapsing\">Natural Width</th>");
		html.AppendLine("<th class=\"collapsing\">Client Height</th>");
		html.AppendLine("<th class=\"collapsing\">Client Width</th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in unsizedResources)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.NaturalHeight}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.NaturalWidth}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.ClientHeight}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.ClientWidth}</td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");
	}

	private static void DeferOffscreenImages(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		// The same image-source pattern, keeping resources with DeferOffScreen true, in ordinal
		// URL order.
		var deferableImages = resources
			.Where(r => r.Source is UriSource.ImageTag or UriSource.AMPImageTag or UriSource.StyleSheetImage or UriSource.PictureTag
				or UriSource.ImageSrcSet or UriSource.PictureSrcSet or UriSource.ScriptImage
			            && r.DeferOffScreen == true )
			.OrderBy(r => r.Url, StringComparer.Ordinal);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Size (kB)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in deferableImages)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");	
	}

	private static void UseVideoFormatsForAnimatedContent(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		// Image resources with a positive EfficientAnimatedContentSavings, largest first. Both
		// numbers print as stored.
		var videoFormatImages = resources
			.Where(r => r.ContentType == ContentType.Image && (r.EfficientAnimatedContentSavings ?? 0) > 0)
			.OrderByDescending(r => r.EfficientAnimatedContentSavings);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Size (kB)</th>");
		html.AppendLine("<th class=\"collapsing\">Savings (kB)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in videoFormatImages)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.EfficientAnimatedContentSavings}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");		
	}

	private static void ServeImagesInNextGenFormats(Hint hint, List<FetchResourcesByUrlIdQuery.Resource> resources, StringBuilder html)
	{
		// Image resources with a positive NextGenFormatSaving, largest first, rounded to one
		// decimal with the to-even rule.
		var nextGenFormatImages = resources
			.Where(r => r.ContentType == ContentType.Image && (r.NextGenFormatSaving ?? 0) > 0)
			.OrderByDescending(r => r.NextGenFormatSaving);
		
		AddHintTitleAndDescription(hint, html);
		
		html.AppendLine("<table class=\"ui celled table compact\">");
		html.AppendLine("<thead>");
		html.AppendLine("<tr>");
		html.AppendLine("<th>URL</th>");
		html.AppendLine("<th class=\"collapsing\">Size (kB)</th>");
		html.AppendLine("<th class=\"collapsing\">Savings (kB)</th>");
		html.AppendLine("<th class=\"collapsing\"><span title=\"Incoming References\">Refs</span></th>");
		html.AppendLine("</tr>");
		html.AppendLine("</thead>");

		html.AppendLine("<tbody>");
		foreach (var resource in nextGenFormatImages)
		{
			html.AppendLine("<tr>");
			html.AppendLine($"<td>{WriteUrl(resource.Url)}</td>");
			html.AppendLine($"<td class=\"collapsing\">{resource.TotalBytes}</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\">{Math.Round(resource.NextGenFormatSaving!.Value, 1)}%</td>");
			html.AppendLine(CultureInfo.InvariantCulture, $"<td class=\"collapsing\"><a ng-click=\"closeModalAndNavigate('/reports/filtered-url-list','resourceParentUrlHash={resource.UrlHash}')\">{resource.IncomingResourceReferences}</a></td>");
			html.AppendLine("</tr>");
		}
		html.AppendLine("</tbody>");

		html.AppendLine("</table>");		
	}
	
	/// <summary>
	/// Built on first access and then reused. ToDictionary throws if two columns share a property
	/// name. Keys compare ordinally, so a lookup must use the exact property casing.
	/// </summary>
	private static readonly System.Lazy<Dictionary<string, string>> ColumnDisplayNames = new(() =>
		DataBuilder.Columns<UrlResource>().ToDictionary(
			c => c.PropertyName,
			c => c.DisplayName,
			StringComparer.Ordinal));
}
