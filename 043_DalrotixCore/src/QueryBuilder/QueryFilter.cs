/*
 * Describes one filter offered by the query-builder UI, built from a report Column. The
 * constructor maps the column's CLR type to a type name and an input kind, and for booleans and
 * enums it builds a label-to-value dictionary of choices. Placeholder text and min/max bounds come
 * from the column's query-filter attribute, and a default placeholder is filled in only for the
 * number and text kinds. The nested FilterValidation holds the validation settings, and Rule
 * models one node of a posted query, whose value is read through a custom JSON converter.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Utility;
using Dalrotix.Core.Reports;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.QueryBuilder
{
    public sealed class QueryFilter
    {
        public string Id { get; set; }
        public string Field { get; set; }
        public string Label { get; set; }
        public string Optgroup { get; set; }
        public string Type { get; set; }
        public string Input { get; set; }
        public string Placeholder { get; set; }
        /// <summary>
        /// Null except for boolean and enum filters, where it holds an ordinal dictionary from
        /// display label to submitted value string.
        /// </summary>
        public object Values { get; set; }

        [JsonPropertyName("preserve_value_case")]
        public bool PreserveValueCase { get; set; }

        [JsonPropertyName("value_separator")]
        public string ValueSeparator { get; set; }

        public object DefaultValue { get; set; }
        public int Size { get; set; }
        public int Rows { get; set; }
        public FilterValidation Validation { get; set; }
        public QueryFilter(Column column, string optgroup = null)
        {
            Create(column, optgroup);
        }

        /// <summary>
        /// Id and Field both take the column's PropertyName, which lets the builders match existing
        /// filters by Id against column property names.
        /// </summary>
        private void Create(Column column, string optgroup = null)
        {
            Id = column.PropertyName;
            Field = column.PropertyName;
            Label = column.DisplayName;
            Optgroup = optgroup;
            Validation = new FilterValidation();

            // Placeholder and bounds are read before the type branches, so a default placeholder
            // below is used only when this leaves Placeholder unset or empty.
            if (null != column.QueryFilterAttribute)
            {
                Placeholder = column.QueryFilterAttribute.PlaceHolderText;

                // Only non-null bounds are copied, so Min and Max stay null when the attribute
                // gives none.
                if (column.QueryFilterAttribute.Min != null) Validation.Min = column.QueryFilterAttribute.Min;
                if (column.QueryFilterAttribute.Max != null) Validation.Max = column.QueryFilterAttribute.Max;
            }

            if (column.Type == typeof(bool))
            {
                Type = "boolean";
                Input = "select";
                // The user picks a label and the filter submits its value: Yes sends "1" and No
                // sends "0".
                Values = new Dictionary<string, string>(StringComparer.Ordinal) { { "Yes", "1" }, { "No", "0" } };
            }
            else if (column.Type == typeof(Enum) || column.Type.BaseType == typeof(Enum))
            {
                // Enum filters submit each member's numeric value as an invariant-culture string,
                // shown under its description attribute or its split camel-case name.
                Type = "integer";
                Input = "select";
                var names = Enum.GetNames(column.Type);
                var values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var name in names)
                {
                    // The first pass adds a member named exactly None ahead of all others, if the
                    // enum has one; the break stops after that single match.
                    if (name.Equals("None", StringComparison.Ordinal))
                    {
                        var desc = Enumerations.DescriptionAttr(Enum.Parse(column.Type, name), true);

                        if (desc.IsNullOrWhiteSpace())
                        {
                            desc = name.SplitCamelCase();
                        }

                        values.TryAdd(desc, ((int)Enum.Parse(column.Type, name)).ToString(CultureInfo.InvariantCulture));
                        break;
                    }
                }
                // The remaining members follow in ordinal name order, so members Zeta, Alpha and
                // None come out as None, Alpha, Zeta.
                foreach (var name in names.OrderBy(s => s, StringComparer.Ordinal))
                {
                    if (!name.Equals("None", StringComparison.Ordinal))
                    {
                        var desc = Enumerations.DescriptionAttr(Enum.Parse(column.Type, name), true);

                        var value = desc.IsNullOrWhiteSpace() ? name.SplitCamelCase() : desc;
                        // When two members resolve to the same label, only the first is kept and
                        // the later member is dropped instead of throwing on Add.
                        if (!values.ContainsKey(value))
                        {
                            values.Add(value, ((int)Enum.Parse(column.Type, name)).ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }
                Values = values;
            }
            else if (column.Type == typeof(int) || column.Type == typeof(long))
            {
                Type = "integer";
                Input = "number";
                // int and long share the integer type, while double and decimal share double;
                // every unmatched type, such as string, falls through to a string text input.
                if(Placeholder.IsNullOrEmpty()) Placeholder = "Enter a number";
            }
            else if(column.Type == typeof(double) || column.Type == typeof(decimal))
            {
                Type = "double";
                Input = "number";
                if (Placeholder.IsNullOrEmpty()) Placeholder = "Enter a number";
            }
            else if(column.Type == typeof(object))
            {
                Type = "object";
                Input = "text";
                if (Placeholder.IsNullOrEmpty()) Placeholder = "Enter a value";
            }
            else
            {
                Type = "string";
                Input = "text";
                if (Placeholder.IsNullOrEmpty()) Placeholder = "Enter a value";
            }
        }

        /// <summary>
        /// The defaults are Step "any" with empty values not allowed, and Min, Max and Format left
        /// null unless set.
        /// </summary>
        public sealed class FilterValidation
        {
            public string Format { get; set; } // Validation format. Can be a string that contains regular expressions (for example '/[a-z]+/'), or a function
            public int? Min { get; set; } // Minimum value allowed (if the input type is 'integer' or 'double')
            public int? Max { get; set; } // Maximum value allowed (if the input type is 'integer' or 'double')
            public string Step { get; set; } // Specifies the regulation for the interval of the value (if the input type is integer or double)
            [JsonPropertyName("allow_empty_value")]
            public bool AllowEmptyValue { get; set; } // Specifies if the the operator should be set even when value was not set

            public FilterValidation()
            {
                AllowEmptyValue = false;
                Step = "any";
            }
        }

        /// <summary>
        /// A Rule can hold child Rules, so the posted structure nests to any depth and is bound
        /// through the snake-case JSON names given here.
        /// </summary>
        public sealed class Rule
        {
            [JsonPropertyName("id")]
            public string Id { get; set; }
            [JsonPropertyName("field")]
            public string Field { get; set; }
            [JsonPropertyName("type")]
            public string Type { get; set; }
            [JsonPropertyName("operator")]
            public string Operator { get; set; }
            /// <summary>
            /// Value is read and written through RuleValueJsonConverter instead of the default
            /// handling for object.
            /// </summary>
            [JsonPropertyName("value")]
            [JsonConverter(typeof(RuleValueJsonConverter))]
            public object Value { get; set; }
            [JsonPropertyName("condition")]
            public string Condition { get; set; }
            [JsonPropertyName("rules")]
            public List<Rule> Rules { get; set; }
        }
    }
}
