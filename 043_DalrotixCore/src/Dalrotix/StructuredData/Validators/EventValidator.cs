/*
 * Checks Event markup. The constructor registers required and recommended properties, and two
 * kinds of them carry callbacks that inspect the value: ValidateDates for startDate and endDate,
 * ValidateLocation for location. ValidateObject then adds checks that depend on several properties
 * at once, such as asking for a rescheduled eventStatus whenever previousStartDate is present.
 * Problems are reported either by setting Error on an existing property or by adding a missing one
 * through AddRecommendedOrRequiredProperty.
 */
using System;
using System.Linq;

namespace Dalrotix.StructuredData.Validators
{
    internal class EventValidator : GoogleStructuredDataValidator
    {
        /// <summary>
        /// Registers the rules once per instance. name, location and startDate are required and the
        /// rest are only recommended. location, startDate and endDate also attach a callback that
        /// inspects the property's value.
        /// </summary>
        public EventValidator() : base("Event", true)
        {
            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "name",
                Constraint = ValidationConstraint.Required,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "location",
                Constraint = ValidationConstraint.Required,
                Thing = "VirtualLocation|Place",
                Validate = ValidateLocation,
            });


            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "startDate",
                Constraint = ValidationConstraint.Required,
                Validate = ValidateDates,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "description",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "endDate",
                Constraint = ValidationConstraint.Recommended,
                Validate = ValidateDates,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "image",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "eventAttendanceMode",
                Constraint = ValidationConstraint.Recommended,
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "offers",
                Constraint = ValidationConstraint.Recommended,
                Thing = "Offer",
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "performer",
                Constraint = ValidationConstraint.Recommended,
                Thing = "Person|PerformingGroup",
            });

            AddValidatorProperty(new Core.StructuredData.ValidatorProperty()
            {
                Name = "organizer",
                Constraint = ValidationConstraint.Recommended,
                Thing = "Person|Organization",
            });
        }


        /// <summary>
        /// Flags a date whose text contains a time of exactly midnight or the last second of the
        /// day, whether given alone or as part of a full date-time.
        /// </summary>
        private void ValidateDates(StructuredDataObject @object, StructuredDataProperty property)
        {
            if (property.Value is null) return;

            var date = property.Value.ToString();

            // This is a plain substring test on the value's text. A value ending in T19:30:00
            // passes, while one ending in T00:00:00 or T23:59:59 is flagged, and so is a bare
            // 00:00:00 with no date before it.
            if (date.Contains("00:00:00") || date.Contains("23:59:59"))
            {
                property.Error = ErrorType.IncorrectEventTimeRange;
            }
        }

        private void ValidateLocation(StructuredDataObject @object, StructuredDataProperty property)
        {
            // Only a location given as a nested object is compared; a location with no nested
            // object returns without an error.
            if (property.Object is null) return;

            // Both lookups match the key name ignoring case and take only the first match. The
            // comparison below, however, is ordinal and case-sensitive: an event called Jazz Night
            // at a place called Jazz Night is flagged, but a place called jazz night is not.
            var location = property.Object.Properties.FirstOrDefault(p => p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase));
            var name = @object.Properties.FirstOrDefault(p => p.Name.Equals("name", StringComparison.InvariantCultureIgnoreCase));

            // This compares the text of both names; when either name is missing no error is set.
            if (location?.Value != null && name?.Value != null && string.Equals(location.Value.ToString(), name.Value.ToString()))
            {
                property.Error = ErrorType.IncorrectEventLocatioName;
            }
        }

        protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
        {
            // Events without an image property skip the image check entirely.
            if (@object.Properties.Any(p => p.Name.Equals("image", StringComparison.InvariantCultureIgnoreCase)))
            {
                HasMultipleHighResolutionImages(@object);
            }

            // Only events carrying previousStartDate get the eventStatus checks; without it,
            // eventStatus is neither required nor inspected.
            if (@object.Properties.FirstOrDefault(p => p.Name.Equals("previousStartDate", StringComparison.InvariantCultureIgnoreCase)) is { } previousStartDate)
            {
                var eventStatus = @object.Properties.FirstOrDefault(p => p.Name.Equals("eventStatus", StringComparison.InvariantCultureIgnoreCase));

                if (eventStatus == null)
                {
                    // A missing eventStatus is added to this object as a required property rather
                    // than flagged on an existing one.
                    AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "eventStatus");
                }
                else if (eventStatus.Value != null)
                {
                    // The match is a case-insensitive substring search. EventRescheduled passes,
                    // while EventScheduled or EventCancelled gets EventStatusMustBeRescheduled. An
                    // eventStatus whose value is null gets no error.
                    if (eventStatus.Value?.ToString().IndexOf("rescheduled", StringComparison.InvariantCultureIgnoreCase) == -1)
                    {
                        eventStatus.Error = ErrorType.EventStatusMustBeRescheduled;
                    }
                }
            }
        }

        protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
        {
        }
    }
}
