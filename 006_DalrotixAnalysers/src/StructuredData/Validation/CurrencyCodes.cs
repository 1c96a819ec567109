/*
 * Checks whether a string is one of a fixed set of three-letter currency codes. The set is built
 * once from a block of codes split on spaces and line breaks, with empty entries dropped. It is
 * frozen with case-insensitive ordinal comparison, so lookups ignore case.
 */
using System.Collections.Frozen;

namespace Dalrotix.Analysers.StructuredData.Validation
{
    /// <summary>
    /// Provides validation of ISO4217 currency codes.
    /// </summary>
    internal static class CurrencyCodes
	{
#pragma warning disable format
		/// <summary>
		/// OrdinalIgnoreCase makes "usd" and "USD" equal members. The frozen set is read-only after
		/// construction.
		/// </summary>
		private static readonly FrozenSet<string> Assigned =
			"""
			AED AFN ALL AMD ANG AOA ARS AUD AWG AZN BAM BBD BDT BGN BHD BIF BMD BND BOB BOV BRL BSD BTN BWP BYN BZD CAD CDF CHE CHF
			CHW CLF CLP CNY COP COU CRC CUC CUP CVE CZK DJF DKK DOP DZD EGP ERN ETB EUR FJD FKP GBP GEL GHS GIP GMD GNF GTQ GYD HKD
			HNL HRK HTG HUF IDR ILS INR IQD IRR ISK JMD JOD JPY KES KGS KHR KMF KPW KRW KWD KYD KZT LAK LBP LKR LRD LSL LYD MAD MDL
			MGA MKD MMK MNT MOP MRU MUR MVR MWK MXN MXV MYR MZN NAD NGN NIO NOK NPR NZD OMR PAB PEN PGK PHP PKR PLN PYG QAR RON RSD
			RUB RWF SAR SBD SCR SDG SEK SGD SHP SLE SLL SOS SRD SSP STN SVC SYP SZL THB TJS TMT TND TOP TRY TTD TWD TZS UAH UGX USD
			USN UYI UYU UYW UZS VED VES VND VUV WST XAF XAG XAU XBA XBB XBC XBD XCD XDR XOF XPD XPF XPT XSU XTS XUA XXX YER ZAR ZMW
			ZWL ZWG XCG
			"""
				.Split([' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
				.ToFrozenSet(StringComparer.OrdinalIgnoreCase);
#pragma warning restore format

    /// <summary>
    /// Checks whether a string is a valid alpha-3 currency code.
    /// </summary>
    internal static bool IsAlpha3(string value)
		{
			// The length test rejects strings such as "US" or "USDX" before the set lookup runs.
			return value.Length == 3 && Assigned.Contains(value);
		}
	}
}
