/*
 * Converts a hex colour string into a Google Sheets API Color whose red, green, blue and optional
 * alpha channels are fractions from 0 to 1. A single static method strips any '#', falls back to
 * the default hex when the input is unusable, then parses two hex digits per channel.
 */
using System.Globalization;
using Google.Apis.Sheets.v4.Data;
using Dalrotix.Common.Extensions;

namespace Dalrotix.Core.Google.GoogleSheets
{
	public class GoogleSheetsColour
	{
		public static Color HexToColor(string hexString, string defaultHex)
		{
			if (hexString != null && hexString.Contains('#'))
			{
				hexString = hexString.Replace("#", string.Empty);
			}

			// Only a six-character input is kept; any other length, including three or eight, is
			// replaced by the default.
			if (hexString.IsNotNullOrEmpty() && hexString.Length == 6)
			{
				hexString = hexString.ToUpper();
			}
			else
			{
			    hexString = defaultHex.Replace("#", string.Empty).ToUpper();
			}

            var color = new Color();

			if (hexString.Length == 6)
			{
				// Each pair is divided by 255, so FF8000 gives Red 1, Green about 0.502 and Blue
				// 0.
				color.Red = int.Parse(hexString.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				color.Green = int.Parse(hexString.Substring(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				color.Blue = int.Parse(hexString.Substring(4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
			}
			else if (hexString.Length == 3)
			{
				// Each digit is doubled, so F80 reads as FF8800.
				color.Red = int.Parse(new string(hexString[0], 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				color.Green = int.Parse(new string(hexString[1], 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				color.Blue = int.Parse(new string(hexString[2], 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
			}
			else if (hexString.Length == 8)
			{
				color.Red = int.Parse(hexString.Substring(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				color.Green = int.Parse(hexString.Substring(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				color.Blue = int.Parse(hexString.Substring(4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
				// The fourth pair is alpha.
				color.Alpha = int.Parse(hexString.Substring(6, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture) / 255f;
			}


			// Lengths other than 3, 6 or 8 return the Color with no channel assigned.
			return color;
		}
	}
}
