/*
 * Viewport meta findings, numbered explicitly from 0 with None at -1, so default(ViewportError) is
 * WidthMissing rather than None.
 */
using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Html
{
	[JsonConverter(typeof(JsonStringEnumMemberConverter<ViewportError>))]
	public enum ViewportError
	{
		None = -1,
		WidthMissing = 0,
		WidthSet = 1,
		InitialScaleMissing = 2,
		InitialScaleSet = 3,
		UserScalableSet = 4,
		MaximumScaleSet = 5,
		MinimumScaleSet = 6,
		DeviceWidth = 7
	}
}
