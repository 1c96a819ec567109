/*
 * Tells whether a Puppeteer resource type is a static asset: font, image, image set, script,
 * stylesheet or media.
 */
using PuppeteerSharp;

namespace Dalrotix.Core.Lighthouse.Insights;

internal static class StaticResources
{
	internal static bool IsStaticResourceType(ResourceType type)
	{
		return type == ResourceType.Font
		    || type == ResourceType.Image
		    || type == ResourceType.ImageSet
		    || type == ResourceType.Script
		    || type == ResourceType.StyleSheet
		    || type == ResourceType.Media;
	}
}
