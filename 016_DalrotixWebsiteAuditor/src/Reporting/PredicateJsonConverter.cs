/*
 * Converts Predicate filter objects to and from JSON for reporting. Read buffers the whole value
 * into a JsonDocument and fills a new Predicate from the field, dataType, value, predicateOperator
 * and conditionOperator keys. Write emits the same five keys, with the enum members as their names
 * and the value shaped as a number, boolean or string according to DataType.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalrotix.Common.Extensions;

namespace Dalrotix.WebsiteAuditor.Reporting;

/// <summary>
/// Reading a bad object throws a JsonException, so a partly read Predicate is never returned as a
/// filter.
/// </summary>
public sealed class PredicateJsonConverter : JsonConverter<Predicate>
{
    /// <summary>
    /// Accepts Predicate and any type derived from it, but Read always builds a base Predicate.
    /// </summary>
    public override bool CanConvert(Type typeToConvert)
    {
        return typeof(Predicate).IsAssignableFrom(typeToConvert);
    }

    public override Predicate Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var predicate = new Predicate();

        // ParseValue consumes the entire current JSON value and moves the reader past it, so the
        // reader is left in the right place even when the root is not an object.
        using (var document = JsonDocument.ParseValue(ref reader))
        {
            try
            {
                // A root that is not an object, such as null or an array, yields a Predicate with
                // default members rather than an error.
                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // The "field" and "dataType" keys are required and case-sensitive. If either
                    // is missing, GetProperty throws and the read fails.
                    var fieldValue = document.RootElement.GetProperty("field").GetString();
                    // A null or empty field skips every other key, so dataType and
                    // predicateOperator are not checked and a default Predicate is returned.
                    if (!string.IsNullOrEmpty(fieldValue))
                    {
                        predicate.Field = fieldValue;
                        // DataType is read before value because how the value is interpreted
                        // depends on it.
                        predicate.DataType = JsonSerializer.Deserialize<FieldDataType>(document.RootElement.GetProperty("dataType"));

                        if (document.RootElement.TryGetProperty("value", out var rawValue))
                        {
                            switch (rawValue.ValueKind)
                            {
                                case JsonValueKind.String:
                                    var value = rawValue.GetString();

                                    // Only Boolean fields convert a string value. For any other
                                    // type the string is kept as is, so "42" on an Integer field
                                    // stays the string "42".
                                    if (predicate.DataType == FieldDataType.Boolean)
                                    {
                                        predicate.Value = value.ToBool();
                                        break;
                                    }

                                    predicate.Value = value;
                                    break;

                                case JsonValueKind.Number:
                                    // Numbers are only accepted for these three data types. Any
                                    // other type leaves Value null. A non-integral number or one
                                    // outside the Int32 range throws here and the read fails.
                                    switch (predicate.DataType)
                                    {
                                        case FieldDataType.Integer:
                                            predicate.Value = rawValue.GetInt32();
                                            break;

                                        case FieldDataType.Real:
                                            predicate.Value = rawValue.GetDecimal();
                                            break;

                                        case FieldDataType.Boolean:
                                            // Only the number 1 gives true; 0 or 5 give false, and
                                            // 1.5 throws from GetInt32.
                                            predicate.Value = rawValue.GetInt32() == 1;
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
                                    predicate.Value = null;
                                    break;
                            }
                        }

                        // The operator is set after Value. If this key is missing, GetProperty
                        // throws and the read fails.
                        predicate.PredicateOperator = JsonSerializer.Deserialize<PredicateOperator>(document.RootElement.GetProperty("predicateOperator"));

                        if (document.RootElement.TryGetProperty("conditionOperator", out var operatorToken))
                        {
                            // conditionOperator is optional. When it is absent, the Predicate
                            // keeps its default condition operator.
                            predicate.ConditionOperator = JsonSerializer.Deserialize<PredicateConditionOperator>(operatorToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as a missing key or an out-of-range number surface as a
                // JsonException, with the original error kept as the inner exception.
                throw new JsonException("The predicate could not be read.", ex);
            }
        }

        return predicate;
    }

    public override void Write(Utf8JsonWriter writer, Predicate value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        
        writer.WriteString("field", value.Field);
        writer.WriteString("dataType", value.DataType.ToString());
        writer.WriteString("predicateOperator", value.PredicateOperator.ToString());
        // conditionOperator is always written, even when it was absent from the JSON that was
        // read.
        writer.WriteString("conditionOperator", value.ConditionOperator.ToString());

        var propertyName = "value";

        if (value.Value != null)
        {
            var strValue = value.Value.ToString();

            switch (value.DataType)
            {
                case FieldDataType.Integer:
                    // The value is parsed from its text, so both 42 and "42" are written as the
                    // number 42, while "abc" is written as a string.
                    if (int.TryParse(strValue, out var intValue))
                    {
                        writer.WriteNumber(propertyName, intValue);
                    }
                    else
                    {
                        writer.WriteString(propertyName, strValue);
                    }
                    break;

                case FieldDataType.Real:
                    // Convert.ToDecimal throws for a value that cannot be converted, such as
                    // "abc", so writing fails in that case.
                    writer.WriteNumber(propertyName, Convert.ToDecimal(value.Value));
                    break;

                case FieldDataType.Boolean:
                    // The result is true only when the value's text is "true" in any case, so true
                    // and "TRUE" write true while "1" and "yes" write false.
                    writer.WriteBoolean(propertyName, strValue.AsSpan().Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase));
                    break;

                default:
                    writer.WriteString(propertyName, value.Value.ToString());
                    break;
            }
        }
        else
        {
            // A null value is still written explicitly, so the value key is always present, and
            // Read turns it back into null.
            writer.WriteNull(propertyName);
        }

        writer.WriteEndObject();
    }
}
