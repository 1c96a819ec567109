/*
 * Runs the validation steps over a page's top-level objects: the schema checks, then
 * Google-specific validators chosen from each object's types, then error and entity counts. The
 * order matters. Choosing a Google validator reads the SchemaTypeSubTypes that the schema pass
 * fills, and Calculate counts the errors set by both passes. An exception in one object is
 * swallowed, so the remaining objects are still processed, though that object may be left partly
 * processed.
 */
using System;
using System.Collections.Generic;

using Dalrotix.Common.Extensions;
using Dalrotix.Core.StructuredData;
using Dalrotix.Core.Urls;
using Dalrotix.StructuredData;
using Dalrotix.StructuredData.Validators;

namespace Dalrotix.StructuredData
{
    internal class Validator
    {

        private readonly ValidatorSettings _settings;

        static Validator()
        {
        }

        public Validator(ValidatorSettings settings)
        {
            // A null settings value is replaced with defaults, so _settings is never null.
            _settings = settings ?? new ValidatorSettings();
        }

        public Validator()
            : this(new ValidatorSettings())
        {
        }

        public void Validate(List<StructuredDataObject> objects, bool isAmp)
        {
            SchemaDataModelValidator modelValidator = new SchemaDataModelValidator();
            foreach (StructuredDataObject object_ in objects)
            {
                try
                {
                    modelValidator.Validate(object_);
                    if (!string.IsNullOrWhiteSpace(object_.SchemaType) && object_.SchemaType.IndexOf(":") > -1)
                    {
                        // no support at the moment for cases where there is a type indicating a complex property, user declared
                        continue;
                    }

                    ValidateGoogleSchema(object_, null, isAmp, null);
                    Calculate(object_, object_.GoogleSearchFeature);
                }
                catch (Exception)
                {
                }
            }
        }

        private void ValidateGoogleSchema(StructuredDataObject object_, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            GoogleStructuredDataValidator validator = null;
            // For a type that has subtypes, the factory picks a validator from the subtype list;
            // otherwise it picks one by type name. validator ends up holding only the result of
            // the last lookup.
            foreach (string type in object_.SchemaTypeSubTypes.Keys)
            {
                var subTypes = object_.SchemaTypeSubTypes[type];
                if (subTypes != null && subTypes.Count > 0)
                {
                    validator = GoogleStructuredDataFactory.GetValidator(subTypes);
                    if (validator != null)
                    {
                        validator.Validate(_settings, isAmp, object_, parentObject, property);
                    }
                }
                else
                {
                    validator = GoogleStructuredDataFactory.GetValidator(type);
                    if (validator != null)
                    {
                        validator.Validate(_settings, isAmp, object_, parentObject, property);
                    }
                }
            }

            // Only when the last lookup found no validator does the search move down into nested
            // objects, with this object passed as their parent.
            if (validator == null)
            {
                foreach (var property_ in object_.Properties)
                {
                    if (property_.Object != null)
                    {
                        ValidateGoogleSchema(property_.Object, object_, isAmp, property);
                    }
                }
            }
        }

        private void Calculate(StructuredDataObject object_, string googleDataType, StructuredDataObject parentObject = null)
        {
            // Properties that the validators add to MissingProperties are moved into Properties
            // here, so they are stamped and counted like the rest.
            if (object_.MissingProperties.Count > 0)
            {
                object_.Properties.AddRange(object_.MissingProperties);
                object_.MissingProperties.Clear();
            }

            foreach (var prop in object_.Properties)
            {
                prop.UrlHash = _settings.UrlHash;
                prop.SchemaType = object_.SchemaType;
                prop.Format = object_.Format;
                prop.GoogleSearchFeature = googleDataType;
                if (prop.Error != null)
                {
                    // Error codes are grouped by value: above 300 counts as a Google warning, 201
                    // to 300 as a Google error, and 200 or less as a schema error. For example,
                    // 250 adds one to GoogleValidationErrors.
                    int errorCode = (int) prop.Error.Value;
                    if (errorCode > 300)
                    {
                        object_.GoogleValidationWarnings += 1;
                    }
                    else if (errorCode > 200)
                    {
                        object_.GoogleValidationErrors += 1;
                    }
                    else
                    {
                        object_.SchemaValidationErrors += 1;
                    }
                }

                if (prop.Object != null)
                {
                    // A nested object without its own search feature inherits the parent's feature
                    // for its properties.
                    if (string.IsNullOrWhiteSpace(prop.Object.GoogleSearchFeature))
                    {
                        Calculate(prop.Object, googleDataType, object_);
                    }
                    else
                    {
                        Calculate(prop.Object, prop.Object.GoogleSearchFeature, object_);
                    }
                }
            }

            // A top-level object keeps its own totals and has no parent to add them to.
            if (parentObject == null)
            {
                return;
            }

            if (object_.IsGoogleFeature)
            {
                parentObject.GoogleFeatures += 1;
            }

            // Each nested object counts itself plus its own nested entities. For example, a child
            // with two nested entities adds 3 to its parent.
            parentObject.SchemaEntities += (object_.SchemaEntities + 1);
            parentObject.GoogleFeatures += object_.GoogleFeatures;

            parentObject.GoogleValidationErrors += object_.GoogleValidationErrors;
            parentObject.GoogleValidationWarnings += object_.GoogleValidationWarnings;
        }

    }
}
