/*
 * Checks an hreflang value and splits it into language and region parts. The value x-default, in
 * any case, passes with no parts. A value with no dash, or exactly zh-hans or zh-hant, is looked
 * up whole as a language. Any other value is split at its last dash: the language part is looked
 * up in LanguageLookup and the region part in CountryLookup. A failed lookup of either part clears
 * Valid, and the returned HreflangValidatorResults carries the codes and names found.
 */
using System;
using Dalrotix.Core.Content;
using Dalrotix.Core.GeoLocation;

namespace Dalrotix.Core.WebsiteAuditor.International;

internal static class HreflangValidator
{
    private const string XDefault = "X-DEFAULT";

    /// <summary>
    /// hreflang must not be null. The x-default comparison lets null through, and LastIndexOf then
    /// throws NullReferenceException.
    /// </summary>
    internal static HreflangValidatorResults Validate(string hreflang)
    {
        // Starts valid, replacing the constructor default of false. Later steps can only clear it.
        var result = new HreflangValidatorResults
        {
            Valid = true
        };

        if (string.Equals(hreflang, XDefault, StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        // Splitting at the last dash keeps any middle subtag in the language part. en-GB gives en
        // and GB, while zh-Hant-TW gives zh-Hant and TW.
        var lastDashPosition = hreflang.LastIndexOf('-');

        // If we have no dash, or the language is Chinese but is not accompanied by a region,
        // then we don't have a region code, and the hreflang will be a language code only.
        if (lastDashPosition == -1 || 
            string.Equals(hreflang, "zh-hans", StringComparison.OrdinalIgnoreCase) || 
            string.Equals(hreflang, "zh-hant", StringComparison.OrdinalIgnoreCase))
        {
			// LanguageCode is set to the whole input only when the lookup returns a name. An
			// unknown code leaves both null and the result invalid.
			result.Language = LanguageLookup.Get(hreflang)?.Name;

			if (!string.IsNullOrEmpty(result.Language))
			{
				result.LanguageCode = hreflang;
			}
            else
            {
                result.Valid = false;
            }
            
            return result;
        }

        var lang = hreflang[..lastDashPosition];
        var regionCode = hreflang[(lastDashPosition + 1)..];

        // A leading dash, as in -GB, leaves the language part empty. LanguageCode then stays null
        // and only the region is checked.
        if (!string.IsNullOrEmpty(lang))
        {
            result.LanguageCode = lang;
        }

        if (!string.IsNullOrEmpty(result.LanguageCode))
        {
            result.Language = LanguageLookup.Get(result.LanguageCode)?.Name;

            if (string.IsNullOrEmpty(result.Language))
            {
                result.Valid = false;
            }
        }

        // A trailing dash, as in en-, leaves the region part empty, so only the language is
        // checked.
        if (!string.IsNullOrEmpty(regionCode))
        {
            result.RegionCode = regionCode;
        }

        if (!string.IsNullOrEmpty(result.RegionCode))
        {
            result.Region = CountryLookup.Get(result.RegionCode)?.Name;

            // The Valid test only skips a redundant assignment when a bad language has already
            // cleared it.
            if (result.Valid && string.IsNullOrEmpty(result.Region))
            {
                result.Valid = false;
            }
        }

        return result;
    }
}

/// <summary>
/// A default-constructed instance has Valid false and every part null. Validate sets Valid to true
/// itself.
/// </summary>
public class HreflangValidatorResults
{
    public bool Valid { get; set; }
    public string? Language { get; set; }
    public string? LanguageCode { get; set; }
    public string? Region { get; set; }
    public string? RegionCode { get; set; }

    public HreflangValidatorResults()
    {
        Valid = false;
    }
}
