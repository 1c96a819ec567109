/*
 * Checks a parsed structured-data object, and each nested object, against the vocabulary in
 * SchemaRepository, and records problems as error values on the object and its properties. First
 * it settles the type: an object whose JSON is broken only gets its format set, and an untyped
 * object becomes "Thing". Each declared type is then looked up to fill SchemaTypeSubTypes and
 * TypeSubTypes, which later drive the domain test here and the Google validator choice in
 * Validator. Each property is then checked for existence and letter case, for being superseded,
 * for domain and for range.
 */
using Dalrotix.Core.StructuredData;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.StructuredData.Schema;
using Dalrotix.Common.Extensions;

namespace Dalrotix.StructuredData
{
    internal class SchemaDataModelValidator : BaseValidator
    {
        public void Validate(StructuredDataObject object_)
        {
            // An object whose JSON failed to parse gets no schema checks at all.
            if (object_.Error == ErrorType.JsonBroken)
            {
                object_.Format = VocabularyFormat.JsonLD;
                return;
            }

            // An untyped object whose only property is "@id" points to another node, so it gets
            // the type "Thing" but no "@type" property. Any other untyped object also gets an
            // added "@type" property with the value "Thing".
            if (object_.SchemaType.IsNullOrEmpty())
            {
                if (object_.Properties.Count == 1)
                {
                    if (object_.Properties.FirstOrDefault(p => p.Name == "@id") != null)
                    {
                        object_.SchemaType = "Thing";
                        return;
                    }
                }

                object_.SchemaType = "Thing";
                StructuredDataProperty type = new StructuredDataProperty(object_);
                type.Name = "@type";
                type.Value = "Thing";
                object_.AddProperty(type);
            }

            // A prefixed type such as "ns:Type" returns before the property loop, so its nested
            // objects are not validated either.
            if (object_.SchemaType.IndexOf(":") > -1)
                return;


            // schemaType is a local copy. The occupation aggregation types set it to "Occupation",
            // and isOccupation stops unknown properties from being reported below.
            string schemaType = object_.SchemaType;
            bool isOccupation = false;
            foreach (string type in object_.SchemaTypes)
            {
                string type_ = type;
                switch (type_)
                {
                    case "OccupationAggregation":
                        type_ = "Occupation";// exception for occupation
                        schemaType = "Occupation";
                        isOccupation = true;
                        break;
                    case "OccupationAggregationByEmployer":
                        type_ = "Occupation";// exception for occupation
                        schemaType = "Occupation";
                        isOccupation = true;
                        break;
                }

                // The ContainsKey check stops a type that is already recorded from being looked up
                // again, and stops Add from throwing on a duplicate key.
                if (!object_.SchemaTypeSubTypes.ContainsKey(type_))
                {
                    SchemaClass t = SchemaRepository.GetClass(type_);
                    if (t != null)
                    {
                        var subTypes = SchemaRepository.GetSubTypes(t);
                        // TypeSubTypes merges the subtypes of every known type into one list for
                        // the domain test. SchemaTypeSubTypes keeps them per type for the Google
                        // checks.
                        object_.TypeSubTypes.AddRange(subTypes);
                        object_.SchemaTypeSubTypes.Add(type_, subTypes.ToList());
                    }

                    // For an unknown type the code retries with the first letter upper-cased; for
                    // example, "person" becomes "Person", and a match reports IncorrectTypeCase.
                    // Otherwise the type is InvalidType, unless the object's sole property is
                    // "@id", "itemid" or "itemref".
                    if (t == null)
                    {
                        string name = string.Empty;
                        if (type_.Length == 1)
                        {
                            name = char.ToUpper(type_[0]).ToString();
                        }
                        else
                        {
                            name = char.ToUpper(type_[0]).ToString() + type_.Substring(1);
                        }

                        t = SchemaRepository.GetClass(name);
                        if (t != null)
                        {
                            object_.AddTypeError(ErrorType.IncorrectTypeCase);
                        }
                        else if (!object_.Properties.HasItems()
                            || object_.Properties.Count != 1 || (object_.Properties[0].Name != "@id"
                                    && object_.Properties[0].Name != "itemid" && object_.Properties[0].Name != "itemref"))
                        {
                            object_.AddTypeError(ErrorType.InvalidType);
                        }
                    }
                }
            }

            // Nested objects are validated before the parent's range checks, so their TypeSubTypes
            // are already filled when the range loop reads them.
            foreach (var prop in object_.Properties)
            {
                if (prop.Object != null)
                {
                    Validate(prop.Object);
                }

                if (prop.Name.StartsWith("@"))
                    continue;

                var doProp = SchemaRepository.GetProperty(prop.Name);
                if (doProp == null)
                {
                    // For an unknown property, a lookup of the fully lower-cased name separates a
                    // case mistake ("Name" matching "name") from an InvalidProperty. Nothing is
                    // reported under occupation types.
                    if (!isOccupation && schemaType != null)
                    {
                        string name = prop.Name;
                        if (name.Length == 1)
                        {
                            name = char.ToLower(name[0]).ToString();
                        }
                        else
                        {
                            name = char.ToLower(name[0]).ToString() + name.Substring(1);
                        }

                        doProp = SchemaRepository.GetLowercaseProperty(name.ToLowerInvariant());
                        if (doProp != null)
                            prop.Error = ErrorType.IncorrectPropertyCase;
                        else
                            prop.Error = ErrorType.InvalidProperty;
                    }
                    continue;
                }

                // A superseded property is still checked further, so a later domain or range error
                // can overwrite SupercededProperty.
                if (doProp.IsSuperceded)
                {
                    prop.Error = ErrorType.SupercededProperty;
                }

                // The property passes if any DomainIncludes URI path, with its slashes removed, is
                // in TypeSubTypes; for example, "/Person" becomes "Person". The test is skipped
                // when no declared type was found.
                if (object_.TypeSubTypes != null 
                    && object_.TypeSubTypes.Count > 0)
                {
                    bool found = false;
                    foreach (var dt in doProp.DomainIncludes)
                    {
                        if (object_.TypeSubTypes.Contains(dt.AbsolutePath.Replace("/", string.Empty)))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        prop.Error = ErrorType.InvalidDomainInclude;
                    }
                }
                // The domain result is saved so that a later successful range match on a nested
                // object can put it back instead of clearing it.
                bool domainError = prop.Error == ErrorType.InvalidDomainInclude;

                // Each allowed range is tried in turn. A failing range sets an error and moves on,
                // and a match breaks out. If no range matches, the error from the last failure
                // stays.
                foreach (var ri in doProp.RangeIncludes)
                {
                    var riType = SchemaRepository.GetClass(ri.AbsolutePath.Replace("/", string.Empty));
                    if (prop.Object == null)
                    {
                        if (prop.Value == null)
                        {
                            continue;
                        }

                        string propValue = prop.Value.ToString().Trim();
                        if (string.IsNullOrWhiteSpace(propValue))
                        {
                            continue;
                        }

                        // For an enumeration range, the cleaned value must be a member. A match
                        // ends the loop and clears an earlier InvalidDataType.
                        if (SchemaRepository.IsEnumeration(riType.Label))
                        {
                            if (!SchemaRepository.IsValidEnumeration(riType.Label, StructuredDataObject.CleanTypeName(propValue)))
                            {
                                prop.Error = ErrorType.IncorrectEnumeration;
                                continue;
                            }
                            else if (prop.Error == ErrorType.InvalidDataType)
                            {
                                prop.Error = null;
                                break;
                            }
                            else
                                break;
                        }

                        ErrorType? error;
                        // IsValidPrimitiveValue reports, through error, why the text does not fit
                        // this range's type.
                        if (!IsValidPrimitiveValue(propValue, riType.Label, out error))
                        {
                            prop.Error = error;
                            continue;
                        }
                        else if (prop.Error == ErrorType.InvalidDataType)
                        {
                            prop.Error = null;
                            break;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else if (prop.Object != null && !riType.IsPrimitive)
                    {
                        // A nested object without a type takes the last DomainIncludes entry as
                        // its type, and it also gets a matching "@type" property.
                        if (string.IsNullOrWhiteSpace(prop.Object.SchemaType) && doProp.DomainIncludes.HasItems())
                        {
                            prop.Object.AddType(doProp.DomainIncludes.Last()); // adds schema type
                            prop.Object.AddProperty(new StructuredDataProperty(prop.Object) { Name = "@type", Value = prop.Object.SchemaType }); // adds type as property
                        }

                        // A nested object fails the range unless its type is "Thing" or its
                        // subtypes contain the range label. A match with no prior type error
                        // simply ends the loop.
                        if (prop.Object.TypeSubTypes.HasItems())
                        {
                            if (prop.Object.SchemaType != "Thing" && !prop.Object.TypeSubTypes.Contains(riType.Label))
                            {
                                prop.Error = ErrorType.InvalidRangeInclude;
                            }
                            else if ((prop.Error != ErrorType.InvalidDataType) && (prop.Error != ErrorType.InvalidRangeInclude)
                                && (prop.Error != ErrorType.InvalidDomainInclude))
                            {
                                break;
                            }
                            else
                            {
                                // For example, if an earlier range set InvalidRangeInclude and
                                // this range matches, the error is cleared, or set back to
                                // InvalidDomainInclude if the domain test failed.
                                prop.Error = domainError ? ErrorType.InvalidDomainInclude : (ErrorType?)null;
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
