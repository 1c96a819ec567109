/*
 * Converts a filter predicate to and from a JSON object through a System.Text.Json converter
 * attached by attribute. Reading parses the whole value into a JsonDocument. When "field" is
 * non-empty, it also reads "dataType" and "predicateOperator" and coerces "value" by the data
 * type; any failure becomes a JsonException. Writing emits all five properties, with enum names as
 * strings and the value shaped by DataType.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;

namespace Dalrotix.WebsiteAuditor.Reporting;

[JsonConverter(typeof(PredicateJsonConverter))]
public sealed class Predicate
{
	public string? Field { get; set; }

	public PredicateOperator PredicateOperator { get; set; }

	public object? Value { get; set; }

	public FieldDataType DataType { get; set; }

	public PredicateConditionOperator ConditionOperator { get; set; }
}

public sealed class PredicateJsonConverter : JsonConverter<Predicate>
{
	public override bool CanConvert(Type typeToConvert)
	{
		return typeof(Predicate).IsAssignableFrom(typeToConvert);
	}

	/// <summary>
	/// Any missing required property or bad enum text is caught below and rethrown as a
	/// JsonException, so a partly filled Predicate is never returned.
	/// </summary>
	public override Predicate Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		var predicate = new Predicate();
		// ParseValue consumes the entire JSON value, so the reader moves past this predicate even
		// when nothing is copied into it.
		using (var document = JsonDocument.ParseValue(ref reader))
		{
			try
			{
				if (document.RootElement.ValueKind == JsonValueKind.Object)
				{
					var field = document.RootElement.GetProperty("field").GetString();
					// A root that is not an object, or an empty or null field, returns a Predicate
					// with every property at its default instead of failing.
					if (!string.IsNullOrEmpty(field))
					{
						predicate.Field = field;
						// The data type is read first because the coercion of "value" below
						// depends on it.
						predicate.DataType = JsonSerializer.Deserialize<FieldDataType>(document.RootElement.GetProperty("dataType"));

						if (document.RootElement.TryGetProperty("value", out var value))
						{
							switch (value.ValueKind)
							{
								case JsonValueKind.String:
									var stringValue = value.GetString();
									if (predicate.DataType == FieldDataType.Boolean)
										predicate.Value = stringValue.ToBool();
									else
										predicate.Value = stringValue;

									break;
								case JsonValueKind.Number:
									// A number whose DataType matches none of these cases leaves
									// Value null.
									switch (predicate.DataType)
									{
										case FieldDataType.Integer:
											// GetInt32 throws on fractions or out-of-range
											// numbers, and the catch below then fails the whole
											// predicate.
											predicate.Value = value.GetInt32();
											break;
										case FieldDataType.Real:
											predicate.Value = value.GetDecimal();
											break;
										case FieldDataType.Boolean:
											// Only 1 maps to true; for example 0 or 2 gives false,
											// and 1.5 makes GetInt32 throw.
											predicate.Value = value.GetInt32() == 1;
											break;
									}

									break;
								case JsonValueKind.True:
									predicate.Value = true;
									break;
								case JsonValueKind.False:
									predicate.Value = false;
									break;
								case JsonValueKind.Undefined:
								case JsonValueKind.Null:
								default:
									predicate.Value = null;
									break;
							}
						}

						// "predicateOperator" is required; if it is absent, GetProperty throws and
						// the read fails.
						predicate.PredicateOperator = JsonSerializer.Deserialize<PredicateOperator>(document.RootElement.GetProperty("predicateOperator"));

						// The condition operator is optional; when absent, it keeps its enum
						// default.
						if (document.RootElement.TryGetProperty("conditionOperator", out var conditionPropetry))
						{
							predicate.ConditionOperator = JsonSerializer.Deserialize<PredicateConditionOperator>(conditionPropetry);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new JsonException("The predicate could not be read.", ex);
			}
		}

		return predicate;
	}

	public override void Write(Utf8JsonWriter writer, Predicate value, JsonSerializerOptions options)
	{
		writer.WriteStartObject();
		writer.WriteString("field".AsSpan(), value.Field);
		writer.WriteString("dataType".AsSpan(), value.DataType.ToString());
		writer.WriteString("predicateOperator".AsSpan(), value.PredicateOperator.ToString());
		// Write always emits conditionOperator, including the default that Read leaves when the
		// property is absent.
		writer.WriteString("conditionOperator".AsSpan(), value.ConditionOperator.ToString());
		var valueSpan = "value".AsSpan();
		if (value.Value != null)
		{
			var valueString = value.Value.ToString();
			switch (value.DataType)
			{
				case FieldDataType.Integer:
					// The value is parsed from its text, so a string "12" is written as the number
					// 12, while a long such as 5000000000 fails to parse and is written as a
					// string.
					if (int.TryParse(valueString, out var intvalue))
					{
						writer.WriteNumber(valueSpan, intvalue);
					}
					else
					{
						writer.WriteString(valueSpan, valueString);
					}
					break;
				case FieldDataType.Real:
					// This case has no fallback, so a value that Convert.ToDecimal rejects throws
					// out of Write.
					writer.WriteNumber(valueSpan, Convert.ToDecimal(value.Value));
					break;
				case FieldDataType.Boolean:
					// A bool true turns into the text "True" and is written as true; any other
					// text, such as "yes", is written as false.
					writer.WriteBoolean(valueSpan, valueString.AsSpan().Equals("true", StringComparison.OrdinalIgnoreCase));
					break;
				default:
					writer.WriteString(valueSpan, value.Value.ToString());
					break;
			}
		}
		else
		{
			writer.WriteNull(valueSpan);
		}

		writer.WriteEndObject();
	}
}
