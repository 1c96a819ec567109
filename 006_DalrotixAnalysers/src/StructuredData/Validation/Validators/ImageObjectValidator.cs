using System;

namespace Dalrotix.Analysers.StructuredData.Validation.Validators;

public sealed class ImageObjectValidator()
	: GoogleStructuredDataValidator(TypeRules, "ImageObject", null, false)
{
	#region Private Methods

	private static void ValidateCreatorName(GoogleStructuredDataValidator validator, StructuredDataObject @object, StructuredDataProperty property)
	{
		if (property.Object is null || property.Object.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
			return;

		validator.AddMissingNestedRules(property.Object, CreatorRules);
	}

	protected override void ValidateObject(StructuredDataObject @object, StructuredDataObject parentObject, bool isAmp, StructuredDataProperty property)
	{
		if (property is not null
		    && property.Name.Equals("logo", StringComparison.OrdinalIgnoreCase)
		    && !string.IsNullOrEmpty(parentObject.GoogleSearchFeature)
		    && string.Equals(parentObject.GoogleSearchFeature, "Logo", StringComparison.OrdinalIgnoreCase))
		{
			@object.GoogleSearchFeature = "Logo";
			@object.IsGoogleFeature = true;
		}

		var missingUrlAndContentUrl = !@object.HasProperty("url", StringComparison.OrdinalIgnoreCase)
		                              && !@object.HasProperty("contentUrl", StringComparison.OrdinalIgnoreCase);

		if (parentObject != null)
		{
			if (missingUrlAndContentUrl && !@object.HasProperty("@id", StringComparison.OrdinalIgnoreCase))
			{
				// Example: a nested image holding only a caption under a feature parent gets
				// contentUrl required, while the same image with @id gets nothing.
				if (@object.IsGoogleFeature || parentObject.IsGoogleFeature)
				{
					AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "contentUrl");
				}
			}

			// ClearRules runs before returning for every nested image, whether or not contentUrl
			// was added.
			ClearRules();
			return;
		}

		// From here on, the parent is null, so this is a primary structured data element;

		// Check contentUrl/url
		if (missingUrlAndContentUrl)
		{
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "contentUrl");
		}
		
		// If it's not already a feature, make it one
		if (!@object.IsGoogleFeature)
		{
			@object.GoogleSearchFeature = "ImageObject";
			@object.IsGoogleFeature = true;
		}

		var creator = @object.FindProperty("creator", StringComparison.OrdinalIgnoreCase);
		var creditText = @object.FindProperty("creditText", StringComparison.OrdinalIgnoreCase);
		var copyrightNotice = @object.FindProperty("copyrightNotice", StringComparison.OrdinalIgnoreCase);
		var license = @object.FindProperty("license", StringComparison.OrdinalIgnoreCase);

		// Any one of the four properties is enough. With none present, the object gets the error
		// and all four are added as required.
		if (creator is null && copyrightNotice is null && creditText is null && license is null)
		{
			@object.Error = ErrorType.ImageMustContainCreatorCreditCopywriteOrLicense;
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "creator");
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "creditText");
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "copyrightNotice");
			AddRecommendedOrRequiredProperty(@object, ValidationConstraint.Required, "license");
		}
	}

	#endregion

	#region Private Fields

	/// <summary>
	/// When present, license and acquireLicensePage are also checked with ValidateWebUrl.
	/// </summary>
	private static readonly ValidatorProperty[] TypeRules =
	[
		Recommended("creator", "Person|Organization", ValidateCreatorName),
		Recommended("creditText"),
		Recommended("copyrightNotice"),
		Recommended("license", validate: ValidateWebUrl),
		Recommended("acquireLicensePage", validate: ValidateWebUrl)
	];

	private static readonly ValidatorProperty[] CreatorRules =
	[
		Recommended("name")
	];

	#endregion
}
