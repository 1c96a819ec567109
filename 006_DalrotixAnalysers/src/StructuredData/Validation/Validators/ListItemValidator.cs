/*
 * Requires position on each ListItem. It marks the parent list as a Carousel feature when the item
 * object's type or subtypes include one of the carousel types below, unless the parent is already
 * a feature. ItemListValidator's carousel checks depend on that mark.
 */
using System;
using System.Linq;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ListItemValidator()
	: GoogleStructuredDataValidator(TypeRules, "ListItem", null, false)
{
	#region Protected Methods

	protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
	{
		var item = @object.FindProperty("item", StringComparison.OrdinalIgnoreCase);
		if (item != null && item.Object != null && parentObject != null)
		{
			// If ListItem has itemtype that indicates Carousel, set the parent to the Carousel type...
			var isCarousel = item.Object.TypeSubTypesOrNull?.Exists(entityTypeSubType => _itemCarouselTypes.Contains(entityTypeSubType)) == true;
			// A parent already marked as another feature keeps that mark, so the carousel checks
			// do not run for it.
			if (isCarousel && !parentObject.IsGoogleFeature)
			{
				parentObject.GoogleSearchFeature = "Carousel";
				parentObject.IsGoogleFeature = true;
			}

		}
	}
	#endregion

	#region Private Fields

	private static readonly string[] _itemCarouselTypes = ["Recipe", "Course", "Restaurant", "Movie"];

	private static readonly ValidatorProperty[] TypeRules =
	[
		new()
		{
			Name = "position", Constraint = ValidationConstraint.Required
		}
	];

	#endregion
}
