using System.Collections.Frozen;

namespace Dalrotix.Analysers.StructuredData.Validation;

/// <summary>
/// Provides validation of ISO3166 country codes.
/// </summary>
internal static class CountryCodes
{
	// Thanks to https://datahub.io/core/country-codes for this pattern, seasoned for use in C#:
	// getContent(".thead").map(([a, b]) => `${a.innerText}\n${b.innerText}`).split('\n').filter( x => x.length === 2 ).join(' ');

#pragma warning disable format
    private static readonly FrozenSet<string> Assigned = 
		"""
		AD AE AF AG AI AL AM AO AQ AR AS AT AU AW AX AZ BA BB BD BE BF BG BH BI BJ BL BM BN BO BQ
		BR BS BT BV BW BY BZ CA CC CD CF CG CH CI CK CL CM CN CO CR CU CV CW CX CY CZ DE DJ DK DM
		DO DZ EC EE EG EH ER ES ET FI FJ FK FM FO FR GA GB GD GE GF GG GH GI GL GM GN GP GQ GR GS
		GT GU GW GY HK HM HN HR HT HU ID IE IL IM IN IO IQ IR IS IT JE JM JO JP KE KG KH KI KM KN
		KP KR KW KY KZ LA LB LC LI LK LR LS LT LU LV LY MA MC MD ME MF MG MH MK ML MM MN MO MP MQ
		MR MS MT MU MV MW MX MY MZ NA NC NE NF NG NI NL NO NP NR NU NZ OM PA PE PF PG PH PK PL PM
		PN PR PS PT PW PY QA RE RO RS RU RW SA SB SC SD SE SG SH SI SJ SK SL SM SN SO SR SS ST SV
		SX SY SZ TC TD TF TG TH TJ TK TL TM TN TO TR TT TV TW TZ UA UG UM US UY UZ VA VC VE VG VI
		VN VU WF WS YE YT ZA ZM ZW
		"""
			.Split([' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
			.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
#pragma warning restore format

    /// <summary>
    /// Gets the count of country codes.
    /// </summary>
    internal static int Count => Assigned.Count;

    /// <summary>
    /// Checks whether a string is a valid alpha-2 country code.
    /// </summary>
    internal static bool IsAlpha2(string value)
	{
		// The length check stops other strings before the lookup, and case is ignored, so "gb"
		// passes.
		return value.Length == 2 && Assigned.Contains(value);
	}
}
