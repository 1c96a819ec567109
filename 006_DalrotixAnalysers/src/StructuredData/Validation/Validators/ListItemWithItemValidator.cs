/*
 * Checks list item objects after their properties are validated, requiring "item", "position" and
 * "name". A missing top-level "name" is accepted when the nested "item" object has one. An "item"
 * that failed with a required-property or missing-value error is removed and reported as a missing
 * required property. A missing name is also excused when the nested object has properties
 * including "@id".
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ListItemWithItemValidator()
	: GoogleStructuredDataValidator(TypeRules, "ListItemWithItem", null, false)
{
	#region Private Methods

	private static void ValidateItem(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
	}

	protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject? parentObject, bool isAmp)
	{
		var itemProperty = @object.FindProperty("item", StringComparison.Ordinal);
		// The name check ignores case, while "item" and "position" are matched ordinally.
		var hasName = @object.HasProperty("name", StringComparison.OrdinalIgnoreCase);

		if (!hasName)
		{
			// This is only used inside of Carousel lists, so "name" not required if present in
			// the "thing" object.  "url" is required in "thing" object. 
			if (itemProperty?.Object is not null)
			{
				hasName = itemProperty.Object.HasProperty("name", StringComparison.OrdinalIgnoreCase);
			}
		}

		var hasPosition = @object.HasProperty("position", StringComparison.Ordinal);

		// Handle missing "item" property
		if (itemProperty is null)
		{
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "item");
		}
		else
		{
			if (itemProperty.Error.HasValue)
			{
				// Other error kinds leave the item property and its error in place.
				if (itemProperty.Error.Value == ErrorType.RequiredProperty
				    || itemProperty.Error.Value == ErrorType.FieldMissingValue)
				{
					@object.Properties.Remove(itemProperty);
					AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "item");
				}
			}
		}

		// Handle missing "position" property
		if (!hasPosition)
		{
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "position");
		}

		// Handle missing "name" property
		if (!hasName)
		{
 			// For example, item {"@id": "x"} with no name at either level passes, but item {} gets
 			// a required "name" report.
 			if (itemProperty?.Object?.Properties is not null
				&& itemProperty.Object.Properties.Count > 0 // "Empty" object
				&& itemProperty.Object.FindProperty("@id", StringComparison.OrdinalIgnoreCase) != null) // @id property exists
			{
				return; // it's OK
			}

			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "name");
		}
	}

	#endregion


	#region Private Fields

	/// <summary>
	/// The rules are passed to the base constructor, and all three properties are marked required.
	/// </summary>
	private static readonly ValidatorProperty[] TypeRules =
	[
		new()
		{
			Name = "item", Constraint = ValidationConstraint.Required, 
			Validate = ValidateItem
		},
		
		new()
		{
			Name = "position", Constraint = ValidationConstraint.Required
		},

		Required("name")
	];

	#endregion
}
