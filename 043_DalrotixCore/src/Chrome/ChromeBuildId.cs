/*
 * Reads the Chrome for Testing build id from an embedded text resource once, on first use of the
 * class, and exposes it as Value. Read trims the text and accepts only four dot-separated numbers,
 * such as 1.2.3.4. A missing resource or any other content throws, which surfaces as a
 * TypeInitializationException when the class is first accessed.
 */
using System.Text.RegularExpressions;

namespace Dalrotix.Core.Chrome;

public static partial class ChromeBuildId
{
	private const string ResourceName = "Dalrotix.Core.Chrome.chrome-build-id.txt";

	public static string Value { get; } = Read();

	[GeneratedRegex( @"^\d+\.\d+\.\d+\.\d+$" )]
	private static partial Regex BuildIdPattern();

	private static string Read()
	{
		using Stream stream = typeof( ChromeBuildId ).Assembly.GetManifestResourceStream( ResourceName )
			?? throw new InvalidOperationException(
				$"Embedded resource '{ResourceName}' is missing from Dalrotix.Core; check the EmbeddedResource entry for Chrome/chrome-build-id.txt in Dalrotix.Core.csproj" );

		using StreamReader reader = new( stream );
		string value = reader.ReadToEnd().Trim();

		return BuildIdPattern().IsMatch( value )
			? value
			: throw new InvalidOperationException(
				$"Chrome/chrome-build-id.txt must hold one four-part Chrome for Testing build id (major.minor.build.patch), not '{value}'" );
	}
}
