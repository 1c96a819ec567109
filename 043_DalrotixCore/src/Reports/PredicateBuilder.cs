using Dalrotix.WebsiteAuditor.Reporting;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.QueryBuilder;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using static Dalrotix.Core.QueryBuilder.QueryFilter;

namespace Dalrotix.Core.Reports
{
	public class PredicateBuilder
	{
		public const int NotSetValue = -999999999;

		/// <summary>
		/// Escapes SQL LIKE metacharacters so user input is matched literally.
		/// Use this whenever a value from outside the codebase becomes part of a "%...%" LIKE pattern.
		/// Order matters: backslash must be escaped first, before _ and %.
		/// Pair with " ESCAPE '\\'" in the generated SQL.
		/// </summary>
		private static string EscapeLikeWildcards(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value ?? string.Empty;

			// Order matters: an earlier _ or % replacement adds backslashes, and escaping
			// backslashes afterwards would double them. For example, 50%_a\b becomes 50\%\_a\\b.
			return value
				.Replace("\\", "\\\\")
				.Replace("_", "\\_")
				.Replace("%", "\\%");
		}

		/// <summary>
		/// Quotes a column reference as an SQL identifier, part by part (e.g. table.column).
		/// Embedded double quotes are doubled so the name can never end the identifier early.
		/// </summary>
		private static string QuoteIdentifier(string field)
		{
			// Each dot-separated part is quoted on its own. For example, t.col becomes "t"."col",
			// and a"b becomes "a""b". A null field yields "".
			return string.Join(".", (field ?? string.Empty).Split('.').Select(part => "\"" + part.Replace("\"", "\"\"") + "\""));
		}

		/// <summary>
		/// Appends the rule group to the existing SQL. It adds parameters to the same dictionary it
		/// was given, so that dictionary is changed and then returned inside the new result.
		/// </summary>
		public static PredicateBuilderResult BuildRules(Rule queryFilterRule, PredicateBuilderResult predicateBuilderResult)
		{
			StringBuilder sql = new StringBuilder(predicateBuilderResult.Sql);
			AddRule(queryFilterRule, sql, predicateBuilderResult.Parameters);

			var finalSql = sql.ToString();

			return new PredicateBuilderResult(predicateBuilderResult.Parameters, finalSql);
		}

		private static void AddRule(Rule queryFilterRule, StringBuilder sql, Dictionary<string, object> parameters)
		{
			// An empty or missing group appends nothing at all, not even "()".
			if (queryFilterRule.Rules is null || queryFilterRule.Rules.Count == 0)
				return;

			// Every group is wrapped in its own parentheses, so nested AND/OR groups keep their
			// precedence.
			sql.Append('(');
			int listCount = queryFilterRule.Rules.Count;

			for (int i = 0; i < listCount; i++)
			{
				Rule currentRule = queryFilterRule.Rules[i];
				// A rule that has child rules is treated as a subgroup and recursed into. It
				// shares the same parameter dictionary, so numbering continues across levels.
				if (currentRule.Rules is not null && currentRule.Rules.Count > 0)
				{
					AddRule(currentRule, sql, parameters);
					if (i < listCount - 1)
					{
						// The condition is compared ordinally, so it must be exactly "AND" or "OR"
						// in upper case.
						if (string.Equals(queryFilterRule.Condition, "AND", StringComparison.Ordinal))
						{
							sql.Append(" AND ");
						}
						else if (string.Equals(queryFilterRule.Condition, "OR", StringComparison.Ordinal))
						{
							sql.Append(" OR ");
						}
					}
				}
				else
				{
					object? paramValue = currentRule.Value;
					// Parameter names come from the dictionary's current size. With 3 entries
					// already present, this rule gets p4. Every earlier entry, from any group or
					// prior call, shifts the number. Build numbers its names by predicate position,
					// so a predicate without a parameter leaves a gap and that size can name a taken
					// key; the number moves on until it and the next one (Between's upper bound) are free.
					int paramIndex = parameters.Count + 1;
					while (parameters.ContainsKey($"p{paramIndex}") || parameters.ContainsKey($"p{paramIndex + 1}"))
						paramIndex++;

					// Handle special operators that need value transformation first
					switch (currentRule.Operator)
					{
						case "Equals":
						case "Does not Equal":
						case "Matches Regex":
						case "Does not Match Regex":
							// Exact match - use value as-is
							parameters.Add($"p{paramIndex}", $"{paramValue}");
							break;

						case "Starts With":
						case "Does not Start With":
							// Trailing wildcard matches the start of the string
							parameters.Add($"p{paramIndex}", $"{EscapeLikeWildcards(paramValue?.ToString())}%");
							break;

						case "Contains":
						case "Does not Contain":
							// Wrap in wildcards to match anywhere in string
							parameters.Add($"p{paramIndex}", $"%{EscapeLikeWildcards(paramValue?.ToString())}%");
							break;

						case "Ends With":
						case "Does not End With":
							// Leading wildcard matches the end of the string
							parameters.Add($"p{paramIndex}", $"%{EscapeLikeWildcards(paramValue?.ToString())}");
							break;

						case "Between":
						case "Not Between":
							// The bounds are sorted ascending whatever order they arrive in. They
							// are added only when both parse as invariant decimals. When the
							// bounds are equal, the else branch adds them in the same order.
							if (paramValue is string[] valueArray)
							{
								var values = new List<decimal>(2);
								if (decimal.TryParse(valueArray[0], CultureInfo.InvariantCulture, out decimal lowerValue))
									values.Add(lowerValue);
								if (decimal.TryParse(valueArray[1], CultureInfo.InvariantCulture, out decimal upperValue))
									values.Add(upperValue);

								if (values.Count == 2)
								{
									// Ensure proper order regardless of input order
									if (values[1] > values[0])
									{
										parameters.Add($"p{paramIndex}", values[0]);
										// The index is advanced so that it names the upper bound.
										// With 2 entries present, the lower bound is p3 and the
										// upper is p4, and the SQL below uses @p{paramIndex - 1}
										// and @p{paramIndex}.
										paramIndex++;
										parameters.Add($"p{paramIndex}", values[1]);
									}
									else
									{
										parameters.Add($"p{paramIndex}", values[1]);
										paramIndex++;
										parameters.Add($"p{paramIndex}", values[0]);
									}
								}
							}
							break;

						default:
							// For all other operators, add the parameter value as-is
							parameters.Add($"p{paramIndex}", paramValue);
							break;
					}

					sql.Append('(');

					// The identifier is quoted before any "u." prefix is added, so the alias
					// itself stays unquoted.
					string field = QuoteIdentifier(currentRule.Field);

					// Append the field name with proper prefix
					if (string.Equals(currentRule.Type, "object", StringComparison.Ordinal))
					{
						// For object types, try to determine if it's numeric
						bool isNumericField = int.TryParse(currentRule.Value?.ToString(), CultureInfo.InvariantCulture, out _) ||
											  decimal.TryParse(currentRule.Value?.ToString(), CultureInfo.InvariantCulture, out _);

						if (isNumericField)
						{
							// Cast to NUMERIC for proper numeric comparison with underlying columns
							switch (currentRule.Operator)
							{
								case "Between":
								case "Not Between":
								case "Equals":
								case "Does not Equal":
								case "Less Than":
								case "Less Than or Equals":
								case "Greater Than":
								case "Greater Than or Equals":
								case "Not Set or Zero":
								case "Not Set or False":
									sql.Append("CAST(");
									// Unqualified columns are prefixed with the alias u. Columns
									// that already contain a dot keep their own qualifier.
									if (!currentRule.Field.Contains('.'))
										sql.Append("u.");
									sql.Append(field);
									sql.Append(" as NUMERIC)");
									break;
								default:
									// No casting for operators like Contains, Regex, etc.
									sql.Append(field);
									break;
							}
						}
						else
						{
							// Not numeric - use field reference for string comparison
							if (!currentRule.Field.Contains('.'))
								sql.Append("u.");
							sql.Append(field);
						}
					}
					else if (string.Equals(currentRule.Type, "integer", StringComparison.Ordinal) ||
							 string.Equals(currentRule.Type, "double", StringComparison.Ordinal))
					{
						// Cast numeric fields to NUMERIC for proper comparison
						switch (currentRule.Operator)
						{
							case "Between":
							case "Not Between":
							case "Equals":
							case "Does not Equal":
							case "Less Than":
							case "Less Than or Equals":
							case "Greater Than":
							case "Greater Than or Equals":
							case "Not Set or Zero":
							case "Not Set or False":
								sql.Append("CAST(");
								if (!currentRule.Field.Contains('.'))
									sql.Append("u.");
								sql.Append(field);
								sql.Append(" as NUMERIC)");
								break;
							default:
								// No casting for operators like Contains, Regex, etc.
								if (!currentRule.Field.Contains('.'))
									sql.Append("u.");
								sql.Append(field);
								break;
						}
					}
					else
					{
						if (!currentRule.Field.Contains('.'))
							sql.Append("u.");
						sql.Append(field);
					}

					// Append the operator and parameter reference
					switch (currentRule.Operator)
					{
						// This relies on the Between case above having advanced paramIndex to the
						// upper-bound parameter.
						case "Between":
							sql.Append(CultureInfo.InvariantCulture, $" BETWEEN @p{paramIndex - 1} AND @p{paramIndex}");
							break;
						case "Not Between":
							sql.Append(CultureInfo.InvariantCulture, $" NOT BETWEEN @p{paramIndex - 1} AND @p{paramIndex}");
							break;
						case "Equals":
							sql.Append(CultureInfo.InvariantCulture, $" = @p{paramIndex}");
							break;
						case "Does not Equal":
							sql.Append(CultureInfo.InvariantCulture, $" <> @p{paramIndex}");
							break;
						case "Less Than":
							sql.Append(CultureInfo.InvariantCulture, $" < @p{paramIndex}");
							break;
						case "Less Than or Equals":
							sql.Append(CultureInfo.InvariantCulture, $" <= @p{paramIndex}");
							break;
						case "Greater Than":
							sql.Append(CultureInfo.InvariantCulture, $" > @p{paramIndex}");
							break;
						case "Greater Than or Equals":
							sql.Append(CultureInfo.InvariantCulture, $" >= @p{paramIndex}");
							break;
						case "Not Set":
							sql.Append($" IS NULL OR {field} == ''");
							break;
						case "Is Set":
							if (string.Equals(currentRule.Type, "string", StringComparison.Ordinal))
							{
								sql.Append($" IS NOT NULL AND {field} <> ''");
							}
							else
							{
								sql.Append($" IS NOT NULL OR {field} <> 0");
							}
							break;
						case "Contains":
						case "Starts With":
						case "Ends With":
							sql.Append(CultureInfo.InvariantCulture, $" LIKE @p{paramIndex} ESCAPE '\\'");
							break;
						case "Does not Contain":
						case "Does not Start With":
						case "Does not End With":
							sql.Append(CultureInfo.InvariantCulture, $" NOT LIKE @p{paramIndex} ESCAPE '\\'");
							break;
						case "Matches Regex":
							sql.Append(CultureInfo.InvariantCulture, $" REGEXP @p{paramIndex}");
							break;
						case "Does not Match Regex":
							sql.Append(CultureInfo.InvariantCulture, $" NOT REGEXP @p{paramIndex}");
							break;
						case "Not Set or Zero":
							sql.Append($" IS NULL OR {field} == 0");
							break;
						case "Not Set or False":
							sql.Append($" IS NULL OR {field} == 0");
							break;
					}

					sql.Append(')');

					// Add condition separator between rules
					if (i == listCount - 1)
						break;

					if (string.Equals(queryFilterRule.Condition, "AND", StringComparison.Ordinal))
					{
						sql.Append(" AND ");
					}
					else if (string.Equals(queryFilterRule.Condition, "OR", StringComparison.Ordinal))
					{
						sql.Append(" OR ");
					}
				}
			}
			sql.Append(')');
		}

		/// <summary>
		/// Each predicate produces one condition, and the conditions are joined with AND.
		/// Parameters are named p{paramPrefix}{position}, where position is 1-based and counts
		/// every predicate, even one that adds no parameter. Different prefixes let several results
		/// be combined without name clashes.
		/// </summary>
		public static PredicateBuilderResult Build(IList<Predicate> predicates, IDictionary<string, Type> propertyNameTypes, Rule queryFilterRule = null, string paramPrefix = null)
		{
			if (paramPrefix == null)
				paramPrefix = string.Empty;

			// Parameter keys are compared ordinally.
			Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.Ordinal);
			StringBuilder sql = new StringBuilder();
			int lastElem = 0;

			for (int i = 0; i < predicates.Count; i++)
			{
				Predicate predicate = predicates[i];
				lastElem++;

				string propertyName = predicate.Field;
				// The type lookup uses only the last segment of a dotted field. For example,
				// a.b.Score is looked up as Score.
				if (predicate.Field.IndexOf('.') > -1)
					propertyName = predicate.Field.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();

				var filterString = predicate.Value?.ToString() ?? string.Empty;

				Type propertyType;

				// When the column type is unknown, it is inferred from the filter text in a fixed
				// order. Decimal is tried only if the text contains '.' or ','. Then int is tried,
				// then yes/no as bool, and otherwise string. For example, 3.5 becomes Real, 42
				// becomes Integer and YES becomes Boolean. This changes predicate.DataType on the
				// caller's object.
				if (propertyName.IsNullOrWhiteSpace() || !propertyNameTypes.TryGetValue(propertyName, out propertyType))
				{
					//if the data type is string we do not refine the type
					if (predicate.DataType == FieldDataType.None)
					{
						//try to infer the type from the filter value
						if (filterString.IndexOf('.') > -1 || filterString.IndexOf(',') > -1)
						{
							if (decimal.TryParse(filterString, CultureInfo.InvariantCulture, out decimal decimalFilterValue))
							{
								predicate.DataType = FieldDataType.Real;
							}
						}

						if (predicate.DataType == FieldDataType.None)
						{
							if (int.TryParse(filterString, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intFilterValue))
							{
								predicate.DataType = FieldDataType.Integer;
							}
						}

						if (predicate.DataType == FieldDataType.None)
						{
							if (filterString.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
								filterString.Equals("no", StringComparison.OrdinalIgnoreCase))
							{
								predicate.DataType = FieldDataType.Boolean;
							}
						}

						//if we still did not find anything, it means it's just a string NOW we can go on
						if (predicate.DataType == FieldDataType.None)
						{
							predicate.DataType = FieldDataType.Text;
						}
					}

					// Integer and any other unlisted type map to long. This is what sends integer
					// lists down the JSON path below.
					propertyType = predicate.DataType switch
					{
						FieldDataType.Text => typeof(string),
						FieldDataType.Real => typeof(decimal),
						FieldDataType.DateTime => typeof(DateTime),
						FieldDataType.Boolean => typeof(bool),
						_ => typeof(long),
					};
				}
				else if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					// Extract underlying type from Nullable<T>
					propertyType = Nullable.GetUnderlyingType(propertyType);
				}

				bool? setNull = null;

				var predicateOp = predicate.PredicateOperator;
				switch (predicateOp)
				{
					case PredicateOperator.Contain:
					case PredicateOperator.DoesNotContain:
						parameters.Add($"p{paramPrefix}{lastElem}", $"%{EscapeLikeWildcards(filterString)}%");
						break;
					case PredicateOperator.Regex:
						parameters.Add($"p{paramPrefix}{lastElem}", filterString ?? "");
						break;
					case PredicateOperator.StartsWith:
						parameters.Add($"p{paramPrefix}{lastElem}", $"{EscapeLikeWildcards(filterString)}%");
						break;
					case PredicateOperator.EndsWith:
						parameters.Add($"p{paramPrefix}{lastElem}", $"%{EscapeLikeWildcards(filterString)}");
						break;
					case PredicateOperator.Between:
						parameters.Add($"p{paramPrefix}{lastElem}", 0);
						break;
					case PredicateOperator.Empty:
					case PredicateOperator.EmptyOrZero:
						// Only one DummyNull entry is added however many null checks there are,
						// because adding a duplicate key would throw.
						if (!parameters.ContainsKey("DummyNull"))
							parameters.Add($"DummyNull", null);
						break;
					case PredicateOperator.NotEmpty:
						parameters.Add($"p{paramPrefix}{lastElem}", string.Empty);
						break;
					case PredicateOperator.In:
					case PredicateOperator.NotIn:
						// The list is split on commas and empty entries are dropped. Each element
						// is trimmed separately below.
						string[] filterValues = filterString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

						// Long integer lists are serialised as a JSON array string for json_each,
						// and unparseable entries are skipped. For example, "1, x,3" becomes
						// [1,3].
						if (predicate.DataType == FieldDataType.Integer && propertyType == typeof(long))
						{
							StringBuilder sqlList = new StringBuilder("[");
							foreach (string fv in filterValues)
							{
								if (long.TryParse(fv.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long longVal))
								{
									if (sqlList.Length > 1) sqlList.Append(',');
									sqlList.Append(longVal.ToString(CultureInfo.InvariantCulture));
								}
							}
							parameters.Add($"p{paramPrefix}{lastElem}", sqlList.Append(']').ToString());
						}
						else if (predicate.DataType == FieldDataType.Integer)
						{
							var enumNums = new List<int>();
							// check if they are enum names...
							if (propertyType == typeof(Enum) || propertyType.BaseType == typeof(System.Enum))
							{
								foreach (var filterValue in filterValues)
								{
									var trimmed = filterValue.Trim();
									if (!string.IsNullOrEmpty(trimmed))
									{
										// Enum entries are resolved by description first and then
										// by name. Enum.Parse throws if a name matches neither.
										var val = Dalrotix.Common.Extensions.Enumerations.GetValueFromDescription(propertyType, trimmed);
										if (val != null)
										{
											enumNums.Add((int)val);
										}
										else
										{
											enumNums.Add((int)Enum.Parse(propertyType, trimmed));
										}
									}
								}
							}
							else
							{
								foreach (string filterValue in filterValues)
								{
									string trimmed = filterValue.Trim();
									if (!string.IsNullOrEmpty(trimmed) && int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fv))
									{
										enumNums.Add(fv);
									}
								}
							}

							parameters.Add($"p{paramPrefix}{lastElem}", enumNums);
						}
						else if (predicate.DataType == FieldDataType.Real)
						{
							var decimals = new List<decimal>();

							foreach (string filterValue in filterValues)
							{
								string trimmed = filterValue.Trim();
								if (!string.IsNullOrEmpty(trimmed) && decimal.TryParse(trimmed, CultureInfo.InvariantCulture, out decimal decVal))
								{
									decimals.Add(decVal);
								}
							}
							parameters.Add($"p{paramPrefix}{lastElem}", decimals);
						}
						else
						{
							var strings = new List<string>();

							foreach (string filterValue in filterValues)
							{
								string trimmed = filterValue.Trim();
								if (!string.IsNullOrEmpty(trimmed))
								{
									strings.Add(trimmed);
								}
							}
							parameters.Add($"p{paramPrefix}{lastElem}", strings);
						}
						break;
					default:
						// filtervalue decides what to do
						if (filterString.IsNullOrEmpty())
						{
							setNull = true;
						}
						else
						{
							switch (predicate.DataType)
							{
								case FieldDataType.Integer:
								case FieldDataType.Boolean:
									if (propertyType == typeof(long))
									{
										// A failed parse leaves the value as 0, and that 0 is
										// still used as the parameter.
										_ = long.TryParse(filterString, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out var filterLongValue);
										parameters.Add($"p{paramPrefix}{lastElem}", filterLongValue);
									}
									else
									{
										int filterIntValue;
										// check if they are enum names...
										if (propertyType == typeof(Enum) || propertyType.BaseType == typeof(System.Enum))
										{
											var val = Dalrotix.Common.Extensions.Enumerations.GetValueFromDescription(propertyType, filterString);
											if (val != null)
											{
												filterIntValue = (int)val;
											}
											else
											{
												filterIntValue = (int)Enum.Parse(propertyType, filterString);
											}
										}
										else if (!int.TryParse(filterString, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out filterIntValue))
										{
											// Non-numeric text is accepted as a boolean here: true
											// maps to 1 and false maps to 0, ignoring case.
											if (filterString.Equals("true", StringComparison.OrdinalIgnoreCase))
											{
												filterIntValue = 1;
											}
											else if (filterString.Equals("false", StringComparison.OrdinalIgnoreCase))
											{
												filterIntValue = 0;
											}
										}

										// The sentinel value is treated as an empty filter, so the
										// comparison becomes a null check instead of using a
										// parameter.
										if (filterIntValue == NotSetValue)
										{
											setNull = true;
										}

										if (setNull != null)
											break;

										parameters.Add($"p{paramPrefix}{lastElem}", filterIntValue);
									}
									break;
								case FieldDataType.Real:
									decimal.TryParse(filterString.ToString(), CultureInfo.InvariantCulture, out decimal filterDecValue);
									// The decimal is truncated to int before the sentinel check.
									// For example, -999999999.4 also counts as not set.
									if ((int)filterDecValue == NotSetValue)
									{
										setNull = true;
									}

									if (setNull != null)
										break;

									parameters.Add($"p{paramPrefix}{lastElem}", filterDecValue);
									break;
								case FieldDataType.DateTime:
									// A date that fails to parse leaves DateTime.MinValue, and
									// that value is still added.
									DateTime.TryParse(filterString.ToString(), CultureInfo.InvariantCulture, out DateTime filterDateValue);
									parameters.Add($"p{paramPrefix}{lastElem}", filterDateValue);
									break;
								default:
									parameters.Add($"p{paramPrefix}{lastElem}", filterString.ToString());
									break;
							}
						}
						break;
				}

				// The alias rule matches the one in AddRule: only unqualified fields get u.
				string tableAbbreviation = predicate.Field.IndexOf('.') > -1 ? string.Empty : "u.";
				string column = tableAbbreviation + QuoteIdentifier(predicate.Field);

				if (predicate.PredicateOperator == PredicateOperator.Empty)
				{
					if (predicate.DataType == FieldDataType.Text)
					{
						sql.Append($"({column} IS NULL OR {column} = '')");
					}
					else
					{
						sql.Append($"{column} IS NULL");
					}
				}
				else if (predicate.PredicateOperator == PredicateOperator.EmptyOrZero)
				{
					sql.Append($"({column} IS NULL OR {column} = 0)");
				}
				else if (predicate.PredicateOperator == PredicateOperator.LessThanOrEmptyOrZero)
				{
					// This references the parameter that the default branch added for this
					// position.
					sql.Append(CultureInfo.InvariantCulture, $"({column} < @p{paramPrefix}{lastElem} OR {column} IS NULL OR {column} = 0)");
				}
				else if (predicate.PredicateOperator == PredicateOperator.NotEmpty)
				{
					if (predicate.DataType == FieldDataType.Text)
					{
						sql.Append($"({column} IS NOT NULL AND {column} <> '')");
					}
					else
					{
						sql.Append($"{column} IS NOT NULL");
					}
				}
				else if (predicate.PredicateOperator == PredicateOperator.Regex)
				{
					sql.Append(CultureInfo.InvariantCulture, $"{column} REGEXP @p{paramPrefix}{lastElem}");
				}
				else if (predicate.PredicateOperator == PredicateOperator.In || predicate.PredicateOperator == PredicateOperator.NotIn)
				{
					var notClause = predicate.PredicateOperator == PredicateOperator.NotIn ? "NOT " : string.Empty;

					string inClause;

					// This must agree with the parameter built above. Only long integer lists are
					// JSON text that json_each can expand.
					if (predicate.DataType == FieldDataType.Integer && propertyType == typeof(long))
					{
						// Integer lists are passed as JSON and expanded with json_each
						inClause = $"(SELECT value FROM json_each(@p{paramPrefix}{lastElem}))";
					}
					else
					{
						// Other lists pass the parameter directly using IN
						inClause = $"@p{paramPrefix}{lastElem}";
					}

					sql.Append(CultureInfo.InvariantCulture, $"{column} {notClause}IN {inClause}");
				}
				else if (predicate.PredicateOperator == PredicateOperator.Between)
				{
					var val = predicate.Value?.ToString();
					if (val != null)
					{
						// The range text is split on '-' and must give exactly two parts. For
						// example, 10-20 becomes BETWEEN 10 AND 20. The bounds are written inline
						// as invariant literals: int for Integer, decimal for any other type (an
						// unknown field's "10-20" is inferred as Text). Parse throws on
						// non-numeric parts, and a range that is not two parts throws the same
						// way, so no predicate leaves a dangling AND.
						var rangeValues = val.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
						if (rangeValues.Length == 2)
						{
							if (predicate.DataType == FieldDataType.Integer)
							{
								sql.Append(CultureInfo.InvariantCulture, $"{column} BETWEEN {int.Parse(rangeValues[0].Trim(), CultureInfo.InvariantCulture)} AND {int.Parse(rangeValues[1].Trim(), CultureInfo.InvariantCulture)}");
							}
							else
							{
								sql.Append(CultureInfo.InvariantCulture, $"{column} BETWEEN {decimal.Parse(rangeValues[0].Trim(), CultureInfo.InvariantCulture)} AND {decimal.Parse(rangeValues[1].Trim(), CultureInfo.InvariantCulture)}");
							}
						}
						else
							throw new FormatException($"Between on {predicate.Field} needs a range of two numbers such as 10-20.");
					}
					else
						throw new FormatException($"Between on {predicate.Field} needs a range of two numbers such as 10-20.");
				}
				else
				{
					sql.Append(column);

					// An empty value on any data type added no parameter above, so it takes the null
					// checks here.
					if (setNull != null || predicate.DataType == FieldDataType.Integer || predicate.DataType == FieldDataType.Boolean || predicate.DataType == FieldDataType.Real)
					{
						// A null marker affects only Equal and DoesNotEqual. Other operators append no
						// comparison after the column.
						if (setNull != null)
						{
							switch (predicate.PredicateOperator)
							{
								case PredicateOperator.Equal:
									sql.Append(" IS NULL");
									break;
								case PredicateOperator.DoesNotEqual:
									sql.Append(" IS NOT NULL");
									break;
							}
						}
						else
						{
							switch (predicate.PredicateOperator)
							{
								case PredicateOperator.DoesNotEqual:
									sql.Append(CultureInfo.InvariantCulture, $" <> @p{paramPrefix}{lastElem}");
									break;
								case PredicateOperator.GreaterThan:
									sql.Append(CultureInfo.InvariantCulture, $" > @p{paramPrefix}{lastElem}");
									break;
								case PredicateOperator.GreaterOrEqualTo:
									sql.Append(CultureInfo.InvariantCulture, $" >= @p{paramPrefix}{lastElem}");
									break;
								case PredicateOperator.LessThan:
									sql.Append(CultureInfo.InvariantCulture, $" < @p{paramPrefix}{lastElem}");
									break;
								case PredicateOperator.LessOrEqualTo:
									sql.Append(CultureInfo.InvariantCulture, $" <= @p{paramPrefix}{lastElem}");
									break;
								default:
									sql.Append(CultureInfo.InvariantCulture, $" = @p{paramPrefix}{lastElem}");
									break;
							}
						}
					}
					else
					{
						switch (predicate.PredicateOperator)
						{
							case PredicateOperator.DoesNotEqual:
								sql.Append(CultureInfo.InvariantCulture, $" <> @p{paramPrefix}{lastElem}");
								break;
							case PredicateOperator.DoesNotContain:
								sql.Append(CultureInfo.InvariantCulture, $" NOT LIKE @p{paramPrefix}{lastElem} ESCAPE '\\'");
								break;
							case PredicateOperator.Contain:
							case PredicateOperator.StartsWith:
							case PredicateOperator.EndsWith:
								sql.Append(CultureInfo.InvariantCulture, $" LIKE @p{paramPrefix}{lastElem} ESCAPE '\\'");
								break;
							default:
								sql.Append(CultureInfo.InvariantCulture, $" = @p{paramPrefix}{lastElem}");
								break;
						}
					}
				}

				sql.Append(" AND ");
			}

			// remove the last AND
			sql.TrimAndWithSpaces(true);

			var result = sql.ToString();
			return new PredicateBuilderResult(parameters, result);
		}
	}
}
