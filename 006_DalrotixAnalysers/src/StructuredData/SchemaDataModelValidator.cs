/*
 * Checks a parsed structured-data object tree against the schema vocabulary held by
 * SchemaRepository and records errors in place on the object and its properties. Validate first
 * settles the object's type, defaulting a missing one to Thing, then resolves each listed type to
 * a schema class and caches that class's sub-types on the object. It then walks the properties,
 * recursing into nested objects before checking each property's name, casing, supersession, domain
 * and value range. Each property holds a single Error, so later checks overwrite or clear earlier
 * ones, and the order of the checks decides which error survives.
 */
using System;
using System.Linq;
using Dalrotix.Analysers.StructuredData.SchemaOrg;
using Dalrotix.Analysers.StructuredData.Validation;

namespace Dalrotix.Analysers.StructuredData
{
    public sealed class SchemaDataModelValidator : BaseValidator
    {
        /// <summary>
        /// Returns nothing; every result is written onto the object it is given and onto its nested
        /// objects.
        /// </summary>
        public void Validate(StructuredDataObject @object)
        {
            // Broken JSON can't be checked further, so only the format is recorded and the object
            // keeps its JsonBroken error.
            if (@object.Error == ErrorType.JsonBroken)
            {
                @object.Format = VocabularyFormat.JsonLD;
                return;
            }

            if (string.IsNullOrEmpty(@object.SchemaType))
            {
                // An object whose only property is @id gets the Thing type but no @type property,
                // and it gets no further checks.
                if (@object.Properties.Count == 1 && @object.FindProperty("@id", StringComparison.OrdinalIgnoreCase) != null)
                {
                    @object.SchemaType = "Thing";
                    return;
                }

                // Any other untyped object becomes a Thing with a matching @type property, so the
                // code after this sees a typed object.
                @object.SchemaType = "Thing";

                var schemaTypeProperty = new StructuredDataProperty(@object)
                {
                    Name = "@type",
                    Value = "Thing"
                };

                @object.AddProperty(schemaTypeProperty);
            }

            // For a type containing a colon, the method returns before the type lookup and the
            // property loop, so neither this object's properties nor its nested objects are
            // validated.
            if (@object.SchemaType.IndexOf(':') > -1)
            {
                return;
            }

            var schemaType = @object.SchemaType;

            // Set for occupation aggregation types; it turns off the unknown-property errors
            // below, so names outside the vocabulary are tolerated on such objects.
            var refersToOccupation = false;

            var schemaTypesOrNull = @object.SchemaTypesOrNull;
            for (int i = 0; schemaTypesOrNull != null && i < schemaTypesOrNull.Count; i++)
            {
                var type = schemaTypesOrNull[i];

                // handle specific cases
                switch (type)
                {
                    // Only the local schemaType changes; @object.SchemaType keeps the aggregation
                    // name.
                    case "OccupationAggregation":
                        type = "Occupation";
                        schemaType = "Occupation";
                        refersToOccupation = true;
                        break;
                    case "OccupationAggregationByEmployer":
                        type = "Occupation";
                        schemaType = "Occupation";
                        refersToOccupation = true;
                        break;
                    default:
                        break;

                }


                // A type whose sub-types are already cached is skipped, so a type listed twice is
                // looked up once.
                if (@object.SchemaTypeSubTypesOrNull?.ContainsKey(type) == true)
                {
                    continue;
                }

                var schemaClass = SchemaRepository.GetClass(type);
                if (schemaClass != null)
                {
                    // The property checks below read the type sets cached on the object.
                    @object.AddSchemaTypeSubTypes(type, schemaClass.SharedSubTypes);
                }

                if (schemaClass == null)
                {
                    // Retry with the first letter upper-cased, e.g. "person" becomes "Person". A
                    // match means only the casing was wrong, reported as IncorrectTypeCase; that
                    // class's sub-types are not cached.
                    var upperCasedType = type.Length == 1
                        ? char.ToUpper(type[0]).ToString()
                        : char.ToUpper(type[0]) + type.Substring(1);

                    schemaClass = SchemaRepository.GetClass(upperCasedType);

                    if (schemaClass != null)
                    {
                        @object.AddTypeError(ErrorType.IncorrectTypeCase);
                    }
                    else
                    {
                        // empty object tolerance case
                        var isEmptyNodeOrIdOnly = @object.Properties.Count == 1
                                                  && (@object.Properties[0].Name.Equals("@id", StringComparison.OrdinalIgnoreCase)
                                                      || @object.Properties[0].Name.Equals("itemid", StringComparison.OrdinalIgnoreCase)
                                                      || @object.Properties[0].Name.Equals("itemref", StringComparison.OrdinalIgnoreCase));

                        // An object whose single property is @id, itemid or itemref stands for a
                        // node described elsewhere, so an unknown type on it is not reported.
                        if (!isEmptyNodeOrIdOnly)
                        {
                            @object.AddTypeError(ErrorType.InvalidType);
                        }
                    }
                }
            }

            // Nested objects are validated first, ahead of the @-name skip, so the range check
            // below sees their types already resolved.
            foreach (var property in @object.Properties)
            {
                if (property.Object != null)
                {
                    Validate(property.Object);
                }

                if (property.Name.StartsWith('@')) // ignore all special stuff
                {
                    continue;
                }

                var schemaProperty = SchemaRepository.GetProperty(property.Name);

                if (schemaProperty == null)
                {
                    // The name is retried with a lower-case first letter, e.g. "Name" becomes
                    // "name"; a hit means a casing mistake, otherwise the property is invalid. In
                    // every case the value checks are skipped.
                    if (!refersToOccupation && schemaType != null)
                    {
                        var lowercasePropertyName = property.Name.Length == 1 ? char.ToLower(property.Name[0]).ToString() : char.ToLower(property.Name[0]) + property.Name.Substring(1);

                        schemaProperty = SchemaRepository.GetLowercaseProperty(lowercasePropertyName);

                        if (schemaProperty != null)
                        {
                            property.Error = ErrorType.IncorrectPropertyCase;
                        }
                        else
                        {
                            property.Error = ErrorType.InvalidProperty;
                        }
                    }

                    continue;
                }

                // Any later assignment to Error, including a clear, replaces this.
                if (schemaProperty.IsSuperceded)
                {
                    property.Error = ErrorType.SupercededProperty;
                }

                // Runs only when the object has resolved sub-types; the property passes if any of
                // its domain types is among them.
                if (@object.TypeSubTypesOrNull is { Count: > 0 } )
                {
                    var foundInDomainIncludes = false;

                    foreach (var domainIncludeName in schemaProperty.DomainIncludeNames)
                    {
                        if (@object.TypeSubTypesOrNull.Contains(domainIncludeName))
                        {
                            foundInDomainIncludes = true;
                            break;
                        }
                    }

                    if (!foundInDomainIncludes)
                    {
                        property.Error = ErrorType.InvalidDomainInclude;
                    }
                }

                // Only a scalar value yields text, trimmed so whitespace counts as empty; a nested
                // object or null value leaves it empty and goes to the range loop.
                var value = string.Empty;
                if (property.Object == null && property.Value != null)
                {
                    value = property.Value.ToString().Trim();
                }

                // Clearing here also drops supersession and domain errors found above.
                if (schemaProperty.CanBeText && !string.IsNullOrEmpty(value))
                {
                    // anything is valid text, no need to check anything else.
                    property.Error = null;
                }
                else
                {
                    // Keeps the error from the earlier checks but drops a stale InvalidDataType; a
                    // range that accepts the value restores this, so a passing value keeps e.g. a
                    // domain error.
                    var invalidType = property.Error == ErrorType.InvalidDataType ? null : property.Error;

                    // Ranges are tried in order until one accepts; each rejection overwrites
                    // Error, so if none accepts, the last rejecting range's error remains.
                    foreach (var range in schemaProperty.RangeClasses)
                    {
                        if (range == null)
                        {
                            continue;
                        }
                        if (property.Object == null && property.Value != null)
                        {
                            // Empty text or an unlabelled range can't be matched, so the next
                            // range is tried.
                            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(range.Label))
                            {
                               continue;
                            }

                            // The normalised value must be a member of the enumeration; on failure
                            // IncorrectEnumeration is set and the next range is tried.
                            if (SchemaRepository.IsEnumeration(range.Label))
                            {
                                var normalised = SchemaHelper.NormaliseSchemaType(value);
                                if (string.IsNullOrEmpty(normalised))
                                {
                                    property.Error = ErrorType.IncorrectEnumeration;
                                    continue;
                                }

                                if (!SchemaRepository.IsValidEnumeration(range.Label, normalised))
                                {
                                    property.Error = ErrorType.IncorrectEnumeration;
                                    continue;
                                }

                                property.Error = invalidType;
                                break;
                            }

                            // Any other label is checked as a primitive type, and the error code
                            // it reports is kept on failure.
                            if (!IsValidPrimitiveValue(value, range.Label, out var result))
                            {
                                property.Error = result;
                                continue;
                            }

                            property.Error = invalidType;
                            break;
                        }

                        if (property.Object != null && !range.IsPrimitive)
                        {
                            // An untyped nested object takes as its type each domain include whose
                            // LocalPath matches one of the parent's cached type names, ignoring
                            // case, and gets a @type property naming its resulting SchemaType.
                            if (string.IsNullOrEmpty(property.Object.SchemaType)
                                && schemaProperty.DomainIncludes.Count > 0)
                            {
                                var schemaTypeSubTypes = @object.SchemaTypeSubTypesOrNull;
                                if (schemaTypeSubTypes != null && schemaTypeSubTypes.Count > 0)
                                {
                                    foreach (string validType in schemaTypeSubTypes.Keys)
                                    {
                                        foreach (var domainInclude in schemaProperty.DomainIncludes)
                                        {
                                            if (domainInclude.LocalPath.Equals(validType,
                                                    StringComparison.OrdinalIgnoreCase))
                                            {
                                                property.Object.AddType(domainInclude.LocalPath);

                                                property.Object.AddProperty(
                                                    new StructuredDataProperty(property.Object)
                                                    {
                                                        Name = "@type",
                                                        Value = property.Object.SchemaType
                                                    });

                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // If the nested object has no resolved sub-types, this range neither
                            // passes nor fails it, and the loop moves on.
                            var typesOrNull = property.Object.TypeSubTypesOrNull;
                            if (typesOrNull is { Count: > 0 })
                            {
                                // A Thing, or any object whose types include the range, passes.
                                // This clears only data-type and range errors; a domain error
                                // found before the ranges stays.
                                if (property.Object.SchemaType == "Thing"
                                    || typesOrNull.Contains(range.Label))
                                {
                                    if (property.Error is ErrorType.InvalidDataType
                                        or ErrorType.InvalidRangeInclude or ErrorType.InvalidDomainInclude)
                                    {
                                        property.Error = invalidType is ErrorType.InvalidDomainInclude ? invalidType : null;
                                    }

                                    break;
                                }
                                
                                // This range rejected the object; the error stands unless a later
                                // range accepts it.
                                property.Error = ErrorType.InvalidRangeInclude;
                            }
                        }
                    }
                }
            }
        }
    }
}
