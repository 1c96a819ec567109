/*
 * Decides whether an image should be reported as lacking explicit dimensions, and copies the
 * page's unsized-image count onto the URL result. Visible, in-flow images need at least two of
 * width, height and aspect-ratio to be treated as sized.
 */
using System;
using System.Globalization;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.Json;

namespace Dalrotix.Core.Lighthouse.Insights;

public static class UnsizedImagesInsight
{
	internal static bool IsReported(ChromeImage image, string width, string height)
	{
		// Lighthouse's own verdict wins when it is present. Otherwise the check runs with an empty
		// style, so aspect-ratio can never count on this path.
		return image.LighthouseUnsized ??
			   IsImageMissingDimensions(width, height, string.Empty, image, image.HasCssWidth, image.HasCssHeight, image.IsPositionFixedOrAbsolute);
	}

	internal static void Apply(CrawledPage crawledPage, UrlResource urlResource)
	{
		// When no count is available, the existing value is left unchanged rather than set to
		// zero.
		if (crawledPage.UnsizedImageCount.HasValue)
		{
			urlResource.ImagesWithoutDimensions = crawledPage.UnsizedImageCount.Value;
		}
	}

	public static bool IsImageMissingDimensions(
		string widthAttribute,
		string heightAttribute,
		string styleAttribute,
		ChromeImage chromeImage,
		bool hasCssWidth,
		bool hasCssHeight,
		bool isPositionFixedOrAbsolute)
	{
		// Hidden, off-screen and CSS images are never reported, and neither are fixed or
		// absolutely positioned ones.
		if (chromeImage is not null && (chromeImage.IsHidden || chromeImage.OffScreen || chromeImage.IsCss))
		{
			return false;
		}

		if (isPositionFixedOrAbsolute)
		{
			return false;
		}

		var hasSize = IsExplicitHtmlSize(widthAttribute) || hasCssWidth;
		var hasHeight = IsExplicitHtmlSize(heightAttribute) || hasCssHeight;
		var hasAspectRatio = HasExplicitAspectRatio(styleAttribute);
		// Any two of the three signals are enough; for example, a width attribute plus a CSS
		// height means the image is sized.
		return false == ((hasSize && hasHeight) || (hasSize && hasAspectRatio) || (hasHeight && hasAspectRatio));
	}

	private static bool IsExplicitHtmlSize(string attribute)
	{
		// NumberStyles.None accepts plain digits only after trimming, so " 300 " passes while
		// "100px", "50%", "-1" and "1.5" fail.
		return false == string.IsNullOrWhiteSpace(attribute) && int.TryParse(attribute.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out _);
	}

	private static bool HasExplicitAspectRatio(string styleAttribute)
	{
		if (string.IsNullOrEmpty(styleAttribute))
		{
			return false;
		}

		var aspectRatioIndex = styleAttribute.IndexOf("aspect-ratio", StringComparison.OrdinalIgnoreCase);
		if (aspectRatioIndex < 0)
		{
			return false;
		}

		// Takes the text after the first "aspect-ratio", skipping spaces and colons, up to the
		// next semicolon. For example, "aspect-ratio: 16 / 9;" gives "16 / 9", which counts, while
		// "auto" or an empty value does not.
		var value = styleAttribute[(aspectRatioIndex + "aspect-ratio".Length)..].TrimStart(' ', ':');
		var semicolon = value.IndexOf(';', StringComparison.Ordinal);
		value = (semicolon >= 0 ? value[..semicolon] : value).Trim();
		return value.Length > 0 && false == value.Equals("auto", StringComparison.OrdinalIgnoreCase);
	}
}
