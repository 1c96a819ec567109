/*
 * Checks ItemList objects, and subclasses through the name parameter. Under a BreadcrumbList
 * parent, the rules become one required itemListElement typed ListItemWithItem. The remaining
 * checks run after validation, and only when GoogleSearchFeature is "Carousel", which
 * ListItemValidator sets on the parent. Each itemListElement is treated as either a summary entry
 * or an all-in-one entry. A summary entry has no item object and needs position and url; an
 * all-in-one entry has an item object and needs item, position and a url on that item. Positions,
 * URL uniqueness, a single item type and list size are checked across the whole list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public class ItemListValidator(string name) 
	: GoogleStructuredDataValidator(TypeRules, name, null, false)
{
	#region Public Properties

	internal override IReadOnlyDictionary<string, ValidatorProperty[]> NestedRules => Nested;

	#endregion

	#region Public Constructors

	public ItemListValidator()
		: this(name: "ItemList")
	{
	}

	#endregion

	#region Protected Methods

	protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
	{
		if (parentObject != null
				&& !string.IsNullOrEmpty(parentObject.SchemaType)
				&& parentObject.SchemaType.Equals("BreadcrumbList", StringComparison.OrdinalIgnoreCase))
		{
			// The ListItemWithItem rule is the only one added after ClearRules runs.
			ClearRules();

			AddValidatorProperty(new ValidatorProperty
			{
				Name = "itemListElement",
				Constraint = ValidationConstraint.Required,
				Thing = "ListItemWithItem"
			});
		}
	}

	protected override void PostObjectValidation(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp)
	{
		if (!string.Equals(@object.GoogleSearchFeature, "Carousel", StringComparison.Ordinal))
			return;

		// One set covers every entry in the list, so a URL repeated between a summary entry and an
		// item's url is also caught.
		var seen = new HashSet<string>(StringComparer.Ordinal);
		var listItemCount = 0;
		var courseCount = 0;
		string? itemType = null;

		foreach (var itemListElementProperty in @object.Properties)
		{
			// Names are matched ordinally, so only the exact spelling itemListElement counts;
			// scalar values are neither counted nor checked.
			if (itemListElementProperty.Object is null || !itemListElementProperty.Name.Equals("itemListElement", StringComparison.Ordinal))
				continue;

			listItemCount++;
			CheckPosition(itemListElementProperty.Object.FindProperty("position", StringComparison.OrdinalIgnoreCase));

			var itemProperty = itemListElementProperty.Object.FindProperty("item", StringComparison.OrdinalIgnoreCase);
			var item = itemProperty?.Object;

			if (item is null)
			{
				AddMissingNestedRules(itemListElementProperty.Object, SummaryPageItemRules);
				CheckUrlIsUnique(itemListElementProperty.Object.FindProperty("url", StringComparison.OrdinalIgnoreCase), seen);
				continue;
			}

			// The comparison is ordinal, so "course" in another case is not counted.
			if (item.SchemaType == "Course")
				courseCount++;

			CheckItemType(itemProperty!, item, ref itemType);
			AddMissingNestedRules(itemListElementProperty.Object, AllInOnePageItemRules);

			// An item carrying @id skips the url requirement and the uniqueness check.
			if (item.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
				continue;

			AddMissingNestedRules(item, AllInOnePageThingRules);
			CheckUrlIsUnique(item.FindProperty("url", StringComparison.OrdinalIgnoreCase), seen);
		}

		// Example: a carousel with one itemListElement gets CarouselNeedsTwoListItems, and the
		// course count is never looked at.
		if (listItemCount < 2)
		{
			@object.AddTypeError(ErrorType.CarouselNeedsTwoListItems);
			return;
		}

		// One or two courses fail, while zero or three and more pass, so lists without courses are
		// unaffected.
		if (courseCount > 0 && courseCount < 3)
			@object.AddTypeError(ErrorType.CarouselNeedsThreeCourses);
	}

	/// <summary>
	/// The first item with a non-empty schema type sets the reference type for the whole list. For
	/// Recipe, Recipe, Movie, only the third item property gets CarouselItemsNotOneType. Items
	/// without a type neither set nor break the reference.
	/// </summary>
	private static void CheckItemType(StructuredDataProperty itemProperty, StructuredDataObject item, ref string? itemType)
	{
		if (string.IsNullOrEmpty(item.SchemaType))
			return;

		itemType ??= item.SchemaType;

		if (!string.Equals(item.SchemaType, itemType, StringComparison.Ordinal) && !itemProperty.Error.HasValue)
			itemProperty.Error = ErrorType.CarouselItemsNotOneType;
	}

	private static void CheckPosition(StructuredDataProperty? position)
	{
		if (position is null || position.Object is not null || position.Value is null || position.Error.HasValue)
			return;

		// NumberStyles.None rejects signs, spaces and decimal points, so "1" passes while "0",
		// "+3", " 2" and "1.0" fail. Values outside the int range also fail to parse.
		if (!int.TryParse(position.Value.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var positionValue) || positionValue < 1)
			position.Error = ErrorType.CarouselPositionNotPositiveInteger;
	}

	/// <summary>
	/// URLs are trimmed and compared ordinally, so "a/ " repeats "a/" but a difference only in case
	/// does not. The first occurrence is kept and each later one is flagged.
	/// </summary>
	private static void CheckUrlIsUnique(StructuredDataProperty? url, HashSet<string> seen)
	{
		var stringUrlValue = url?.Value?.ToString()?.Trim();
		if (url is null || url.Error.HasValue || string.IsNullOrEmpty(stringUrlValue))
			return;

		if (!seen.Add(stringUrlValue))
			url.Error = ErrorType.CarouselUrlsNotUnique;
	}

	#endregion

	#region Private Fields

	private static readonly ValidatorProperty[] TypeRules =
	[
		Required("itemListElement", "ListItem")
	];

	private static readonly ValidatorProperty[] SummaryPageItemRules =
	[
		Required("position"),
		Required("url")
	];

	private static readonly ValidatorProperty[] AllInOnePageItemRules =
	[
		Required("item"),
		Required("position")
	];

	private static readonly ValidatorProperty[] AllInOnePageThingRules =
	[
		Required("url")
	];

	/// <summary>
	/// This is declared after the arrays it refers to, since static fields initialise in text
	/// order.
	/// </summary>
	private static readonly IReadOnlyDictionary<string, ValidatorProperty[]> Nested = new Dictionary<string, ValidatorProperty[]>
	{
		["itemListElement"] = SummaryPageItemRules,
		["itemListElement:AllInOnePage"] = AllInOnePageItemRules,
		["itemListElement:AllInOnePage.item"] = AllInOnePageThingRules
	};

	#endregion
}
