/*
 * Turns computed CSS colour strings into sRGB values, blends them with source-over compositing and
 * measures their WCAG contrast ratio. Parse and Channels read the text, Over and WithOpacity
 * combine colours, and ContrastRatio compares two colours through RelativeLuminance.
 */
using System.Globalization;

namespace Dalrotix.Core.Accessibility.Contrast;

/// <summary>An sRGB colour, each channel 0..255 and alpha 0..1. Not premultiplied: overlapping colours are composited by Over.</summary>
internal readonly record struct ContrastColour(double R, double G, double B, double A = 1)
{
	public static readonly ContrastColour White = new(255, 255, 255, 1);
	public static readonly ContrastColour Black = new(0, 0, 0, 1);
	public static readonly ContrastColour Transparent = new(0, 0, 0, 0);

	public bool IsOpaque => A >= 1;

	/// <summary>Parses a getComputedStyle colour: rgb()/rgba() or color(srgb ...). Null for anything else (other keywords, hsl, system colours).</summary>
	public static ContrastColour? Parse(string? css)
	{
		if (string.IsNullOrWhiteSpace(css))
		{
			return null;
		}

		var text = css.Trim();
		// The keyword maps to all-zero channels with alpha 0.
		if (text.Equals("transparent", StringComparison.OrdinalIgnoreCase))
		{
			return Transparent;
		}

		var open = text.IndexOf('(', StringComparison.Ordinal);
		if (open < 0 || !text.EndsWith(')'))
		{
			return null;
		}

		var body = text[(open + 1)..^1];
		switch (text[..open].Trim().ToLowerInvariant())
		{
			case "rgb" or "rgba":
				// getComputedStyle serialises legacy syntax with commas, modern with spaces - both accepted.
				return Channels(body, 1);

			case "color":
			{
				var space = body.TrimStart();
				// color(srgb ...) channels run 0..1, so they are scaled by 255: "color(srgb 1 0.5
				// 0)" gives 255, 127.5, 0.
				return space.StartsWith("srgb ", StringComparison.OrdinalIgnoreCase) ? Channels(space[5..], 255) : null;
			}

			default:
				return null;
		}
	}

	/// <summary>This colour composited over a backdrop (source over).</summary>
	public ContrastColour Over(ContrastColour backdrop)
	{
		// Resulting alpha: an opaque backdrop under any source gives 1, and 0.5 over 0.5 gives
		// 0.75.
		var alpha = A + backdrop.A * (1 - A);
		if (alpha <= 0)
		{
			return Transparent;
		}

		var sourceAlpha = A;
		// Each channel is weighted by its alpha share, then divided by the result alpha: white at
		// 0.5 over opaque black gives (255*0.5 + 0) / 1 = 127.5.
		double Mix(double source, double under) => (source * sourceAlpha + under * backdrop.A * (1 - sourceAlpha)) / alpha;

		return new ContrastColour(Mix(R, backdrop.R), Mix(G, backdrop.G), Mix(B, backdrop.B), alpha);
	}

	public ContrastColour WithOpacity(double opacity) => this with { A = A * Math.Clamp(opacity, 0, 1) };

	/// <summary>WCAG relative luminance of the (opaque) colour: channels linearised, then weighted.</summary>
	public double RelativeLuminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

	public static double ContrastRatio(ContrastColour a, ContrastColour b)
	{
		var la = a.RelativeLuminance;
		var lb = b.RelativeLuminance;
		// The 0.05 offset keeps the divisor above zero, so black on white gives 21 and equal
		// colours give 1.
		return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
	}

	public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"rgba({R:0.##}, {G:0.##}, {B:0.##}, {A:0.###})");

	private static double Linear(double channel)
	{
		var c = channel / 255;
		return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
	}

	private static ContrastColour? Channels(string body, double scale)
	{
		// Commas, spaces and the slash all separate parts, so "rgb(1, 2, 3)" and "rgb(1 2 3 /
		// 50%)" both give three or four parts.
		var parts = body.Split([',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		if (parts.Length is not (3 or 4))
		{
			return null;
		}

		var values = new double[4] { 0, 0, 0, 1 };
		for (var i = 0; i < parts.Length; i++)
		{
			var part = parts[i];
			var percent = part.EndsWith('%');
			if (!double.TryParse(percent ? part[..^1] : part, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
			{
				return null;
			}

			// An alpha percentage is divided by 100, while a channel percentage maps to 0..255:
			// "50%" gives 127.5.
			values[i] = i == 3
				? percent ? value / 100 : value
				: percent ? value * 255 / 100 : value * scale;
		}

		return new ContrastColour(
			Math.Clamp(values[0], 0, 255),
			Math.Clamp(values[1], 0, 255),
			Math.Clamp(values[2], 0, 255),
			Math.Clamp(values[3], 0, 1));
	}
}
