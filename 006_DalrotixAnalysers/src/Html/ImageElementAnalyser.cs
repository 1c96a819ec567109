using Dalrotix.Common.Logging;
using Dalrotix.HtmlParser.Abstractions;
using Dalrotix.HtmlParser.Abstractions.Dom;
using Dalrotix.HtmlParser.QueryExtensions;

using Serilog;

namespace Dalrotix.Analysers.Html;

/// <summary>
/// Counts images that carry a source and are not tracking pixels or presentational, split by
/// whether their alt text is non-blank.
/// </summary>
public class ImageElementAnalyser : IImageElementAnalyser
{
	internal const string AnalyseFailedTemplate = "Error analysing HTML document images for {Url}";

	private static readonly char[] _dataImageChars = "data:image".ToCharArray();

	private readonly ILogger _logger;
	private readonly IImageElementOptions _options;
	private readonly RepeatedEventLog _repeatedEvents;

	public IImageElementOptions Options { get; }

	public ImageElementAnalyser(ILogger logger, IImageElementOptions options, RepeatedEventLog repeatedEvents = null)
	{
		ArgumentNullException.ThrowIfNull(logger);
		ArgumentNullException.ThrowIfNull(options);

		_logger = logger.ForContext(GetType());
		_options = options;
		_repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
	}

	public ImageElementAnalyserResults Analyse(IQueryableHtmlDocument htmlDocument)
	{

		// Returns null rather than zero counts when alt text checking is off. Null is also
		// returned when an exception is caught.
		if (!_options.AnalyseAltText)
		{
			return null;
		}
		
		var results = new ImageElementAnalyserResults();

		try
		{
			var imgElements = htmlDocument.Images();
			var images = new List<IElement>(imgElements.Length);

			foreach (var element in imgElements)
			{
				var src = element.GetAttribute("src");
				var dataSrc = element.GetAttribute("data-src");
				var role = element.GetAttribute("role");
				var width = element.GetAttribute("width");
				var height = element.GetAttribute("height");
				var alt = element.GetAttribute("alt");

				if (!ShouldBeCheckedForAltText(src, dataSrc, role, width, height))
				{
					continue;
				}

				results.Total++;
				images.Add(element);

				if (!HasAltText(alt))
				{
					results.WithoutAltText++;
					continue;
				}

				results.WithAltText++;
			}

			// Images lists only the counted elements, so its count always equals Total.
			results.Images = images.AsReadOnly();

			return results;
		}
		catch (Exception ex)
		{
			if (_repeatedEvents.ShouldLog(_logger, AnalyseFailedTemplate, ex))
			{
				_logger.Warning(ex, AnalyseFailedTemplate, htmlDocument.Uri);
			}
		}

		return null;
	}

	private static bool ShouldBeCheckedForAltText(string srcAttr, string dataSrcAttr, string roleAttr, string widthAttr, string heightAttr)
	{
		return HasSrc(srcAttr, dataSrcAttr) &&
			   IsNotTrackingPixel(widthAttr, heightAttr) &&
			   IsNotPresentation(roleAttr);
	}

	private static bool IsNotPresentation(string roleAttr)
	{
		if (string.IsNullOrEmpty(roleAttr))
		{
			return true;
		}

		// Contains matching, so role values such as "none presentation" are also excluded.
		var role = roleAttr.AsSpan().Trim();
		if (role.Length == 0)
		{
			return true;
		}

		// Exclude presentational images from alt text
		return !role.Contains("presentation".AsSpan(), StringComparison.OrdinalIgnoreCase);
	}

	private static bool HasAltText(string altAttr)
	{
		// Per HTML5 spec, alt="" is for decorative images
		// We only want to count images with non-empty alt text
		return !string.IsNullOrWhiteSpace(altAttr);
	}

	private static bool HasSrc(string srcAttr, string dataSrcAttr)
	{
		var src = srcAttr.AsSpan().Trim();
		// data-src alone never qualifies an image. An img with only data-src and an empty src is
		// skipped.
		if (src.Length == 0)
		{
			return false;
		}

		// Check if this is a tracking pixel (appears as src attribute)
		if (IsSrcTrackingPixel(src))
		{
			return false;
		}

		var dataSrc = dataSrcAttr.AsSpan().Trim(); 

		// Check if src is a data image, checking that data-src is empty
		if (src.StartsWith(_dataImageChars, StringComparison.OrdinalIgnoreCase) && dataSrc.Length == 0)
		{
			return false;
		}

		// Check if data-src is a tracking pixel (appears as data-src attribute)
		if (IsSrcTrackingPixel(dataSrc))
		{
			return false;
		}

		return true;
	}

	public static bool IsSrcTrackingPixel(ReadOnlySpan<char> src)
	{
		// Sources this short are not treated as tracking pixels.
		if (src.Length < 4)
		{
			return false;
		}

		// Plain substring tests. Any URL containing words like "events" or "collection" is treated
		// as a tracking pixel too.
		return src.Contains("track".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
			   src.Contains("pixel".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
			   src.Contains("analytics".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
			   src.Contains("event".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
			   src.Contains("collect".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
			   src.Contains("/hit".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
			   src.Contains("hit.".AsSpan(), StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsNotTrackingPixel(string widthAttr, string heightAttr)
	{
		// If both height and width are unspecified, it's not a tracking pixel
		if (string.IsNullOrEmpty(widthAttr) && string.IsNullOrEmpty(heightAttr))
		{
			return true;
		}

		var width = widthAttr.AsSpan().Trim();
		var height = heightAttr.AsSpan().Trim();

		// Check for .length > 0 before comparison
		if (width.Length > 0 || height.Length > 0)
		{
			// Check for 1px or 0px
			if (width.Equals("1".AsSpan(), StringComparison.Ordinal) ||
			    height.Equals("1".AsSpan(), StringComparison.Ordinal) ||
			    width.Equals("0".AsSpan(), StringComparison.Ordinal) ||
			    height.Equals("0".AsSpan(), StringComparison.Ordinal))
			{
				return false;
			}

			return true;
		}

		return true;
	}
}
