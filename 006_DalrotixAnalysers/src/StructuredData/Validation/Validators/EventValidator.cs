/*
 * Checks schema.org Event objects against Google's event rules. TypeRules lists the required and
 * recommended properties, and several entries carry callbacks. Start and end dates holding a
 * midnight or end-of-day time are flagged as an unknown time, and a location named the same as the
 * event is flagged. Location, offers, organizer and performer objects get their own nested rule
 * arrays. ValidateObject then ties previousStartDate and eventStatus together in both directions,
 * and Nested exposes the nested arrays by property name through NestedRules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class EventValidator()
	: GoogleStructuredDataValidator(TypeRules, "Event", isGoogleFeature: true)
{
	#region Public Properties

	internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

	#endregion

	#region Private Methods

	private static void ValidateStartDate(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		CheckTimeOfDay(property, timeOfDay: "T00:00:00");
	}
		
	/// <summary>
	/// End dates use the last second of the day as the marker, the counterpart of midnight for
	/// start dates.
	/// </summary>
	private static void ValidateEndDate(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		CheckTimeOfDay(property, timeOfDay: "T23:59:59");
	}

	/// <summary>
	/// Sets EventTimeNotKnown on a plain, non-object date value when the time text appears anywhere
	/// in it. For example, a value ending "T00:00:00+01:00" checked with "T00:00:00" is flagged,
	/// while "T19:30:00" is not. The match is ordinal, so a lowercase "t00:00:00" is not caught,
	/// and an error already on the property is kept.
	/// </summary>
	private static void CheckTimeOfDay(StructuredDataProperty property, string timeOfDay)
	{
		var dateTimePropertyValue = property.Value?.ToString();
		if (property.Object is null
		    && !property.Error.HasValue
		    && dateTimePropertyValue != null
		    && dateTimePropertyValue.Contains(timeOfDay, StringComparison.Ordinal))
		{
			property.Error = ErrorType.EventTimeNotKnown;
		}
	}
		
	private static void ValidateLocation(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		// A location given as plain text has no object to inspect, so neither the name check nor
		// the nested rules apply.
		if (property.Object is null)
			return;

		// Verify the name properties for (incorrect location)
		var locationName = property.Object.FindProperty("name", StringComparison.OrdinalIgnoreCase)?.Value?.ToString();
		var eventName = @object.FindProperty("name", StringComparison.OrdinalIgnoreCase)?.Value?.ToString();

		// Names are trimmed and compared case-insensitively, so location " Town Hall " against
		// event "town hall" sets the error, and a missing event name never matches. This replaces
		// any earlier error on the property, and it runs before the VirtualLocation exit, so
		// virtual locations are checked too.
		if (!string.IsNullOrWhiteSpace(locationName)
			&& string.Equals(locationName.Trim(), eventName?.Trim(), StringComparison.OrdinalIgnoreCase))
		{
			property.Error = ErrorType.IncorrectEventLocationName;
		}

		// If it's a VirtualLocation, then we don't need Place rules
		if (property.Object.TypeSubTypesOrNull?.Contains("VirtualLocation") == true)
			return;
		
		// Only non-virtual locations reach this point, where LocationRules makes address required
		// and name recommended.
		validator.AddMissingNestedRules(property.Object, LocationRules);
	}

	/// <summary>
	/// Offers, organizer and performer given as objects get their matching rule arrays; text values
	/// get nothing extra here.
	/// </summary>
	private static void ValidateOffers(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		if (property.Object is not null)
			validator.AddMissingNestedRules(property.Object, OfferRules);
	}
		
	private static void ValidateOrganizer(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		if (property.Object is not null)
			validator.AddMissingNestedRules(property.Object, OrganizerRules);
	}
		
	private static void ValidatePerformer(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		if (property.Object is not null)
			validator.AddMissingNestedRules(property.Object, PerformerRules);
	}
	
	protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp, StructuredDataProperty? property)
	{
		if (@object.HasProperty("image", StringComparison.OrdinalIgnoreCase))
			HasMultipleHighResolutionImages(@object);

		// Both lookups are case-insensitive.
		var previousStartDate = @object.FindProperty("previousStartDate", StringComparison.OrdinalIgnoreCase);
		var eventStatus = @object.FindProperty("eventStatus", StringComparison.OrdinalIgnoreCase);
		
		// If we have no previous start date, check the event status, and possibly use that to determine if there
		// should be a previous start date
		if (previousStartDate == null)
		{
			// The status is matched as a case-insensitive substring, so a value ending in
			// "EventRescheduled" counts. A missing previousStartDate is then only recommended.
			if (eventStatus?.Value?.ToString()?.Contains("rescheduled", StringComparison.OrdinalIgnoreCase) == true)
			{
				AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Recommended, "previousStartDate");
			}
		}
		else
		{
			// If previousStartDate exists, then we require eventStatus
			if (eventStatus == null)
			{
				// With an old start date but no status, eventStatus becomes required and checking
				// stops, since there is no status value to test.
				AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "eventStatus");
				return;
			}

			// A status property with no value cannot be tested, so no error is raised.
			if (eventStatus.Value is null)
				return;
			
			// If it exists, dates must be "rescheduled"
			if (!eventStatus.Value.ToString().Contains("rescheduled", StringComparison.OrdinalIgnoreCase))
			{
				// Example: previousStartDate present with status "EventCancelled" puts
				// EventStatusMustBeRescheduled on the status property.
				eventStatus.Error = ErrorType.EventStatusMustBeRescheduled;
			}
		}
	}

	/// <summary>
	/// The empty override means this class does no work for Event objects after the per-object
	/// checks.
	/// </summary>
	protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp)
	{
	}

	#endregion

	#region Private Fields

	/// <summary>
	/// The location property accepts either VirtualLocation or Place. The callbacks named here are
	/// what apply the nested arrays below, so a new nested type needs both a callback and an entry
	/// in Nested.
	/// </summary>
	private static readonly ValidatorProperty[] TypeRules =
	[
		Required("name"),

		Required("location",
			"VirtualLocation|Place", validate: ValidateLocation),

		Required("startDate", validate: ValidateStartDate),
		Recommended("description"),
		Recommended("endDate", validate: ValidateEndDate),
		Recommended("eventStatus"),
		Recommended("image"),
		Recommended("offers", "Offer", ValidateOffers),
		Recommended("performer", "Person|PerformingGroup", ValidatePerformer),
		Recommended("organizer", "Person|Organization", ValidateOrganizer)
	];

	private static readonly ValidatorProperty[] LocationRules =
	[
		Required("address"),
		Recommended("name")
	];

	private static readonly ValidatorProperty[] OfferRules =
	[
		Recommended("availability"),
		Recommended("price"),
		Recommended("priceCurrency"),
		Recommended("url"),
		Recommended("validFrom")
	];

	private static readonly ValidatorProperty[] OrganizerRules = [
		Recommended("name"),
		Recommended("url")
	];

	private static readonly ValidatorProperty[] PerformerRules = [
		Recommended("name")
	];

	/// <summary>
	/// This is declared after the arrays it holds because static fields initialise in text order;
	/// placed above them, it would store nulls.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested = new Dictionary<string, ValidatorProperty[]>
	{
		["location"] = LocationRules,
		["offers"] = OfferRules,
		["organizer"] = OrganizerRules,
		["performer"] = PerformerRules
	};
	#endregion
}
