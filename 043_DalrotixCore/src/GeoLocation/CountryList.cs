/*
 * Holds a fixed table of 249 Country entries, each pairing an English display Name with a
 * two-letter uppercase Code, and hands it out through one public accessor. The table is built
 * lazily: ThreeLetterCodesAsList checks the static field and, only when it is still null, calls
 * InitThreeLetterCodesAsList to create and fill it, then returns that field. After the first call
 * every caller receives the same List instance, so the entries, their order and any change a
 * caller makes to the list are shared across the process. Entries are added in ascending order of
 * Code, from AD to ZW, and no Code appears twice.
 */
using System.Collections.Generic;
using Dalrotix.WebsiteAuditor.Contracts.GeoLocation;

namespace Dalrotix.Core.GeoLocation
{
	/// <summary>
	/// Static with no constructor, so its only state is the cached list; being internal, it can be
	/// reached only from within this assembly.
	/// </summary>
	internal static class CountryList
	{
		/// <summary>
		/// Null until the first call to ThreeLetterCodesAsList; after that it references the filled
		/// list for the rest of the process, because nothing here sets it back to null. Every Code
		/// stored in it has two letters, for example "AD".
		/// </summary>
		private static List<Country> _threeLetterCodes;

		/// <summary>
		/// Returns the cached list and builds it on first use. Example: the first call finds the
		/// field null, runs the initializer and returns 249 entries; a second call skips the
		/// initializer and returns the very same object, so the two results are reference-equal.
		/// The result is not null, because the initializer always assigns a new list before
		/// returning.
		/// </summary>
		public static List<Country> ThreeLetterCodesAsList()
		{
			// Null is the only signal that the table has not been built. If a caller clears the
			// returned list, the field stays non-null, so the table is not rebuilt and the empty
			// list is returned from then on.
			if (_threeLetterCodes == null)
			{
				// Works only through its side effect of assigning the field; it returns nothing,
				// so the field must be read again afterwards.
				InitThreeLetterCodesAsList();
			}

			return _threeLetterCodes;
		}

		/// <summary>
		/// Replaces the field with a new list and appends every entry in a fixed order. Calling it
		/// a second time would discard the old list and build a fresh one with the same content,
		/// while earlier callers would keep holding the previous instance.
		/// </summary>
		private static void InitThreeLetterCodesAsList()
		{
			// Seed the list
			_threeLetterCodes = new List<Country>();
			// First entry, at index 0. Entries are ordered by Code, not by Name, so a new entry
			// has to be inserted at its Code's alphabetical place to keep the sequence ascending;
			// appending it at the end would break that order.
			_threeLetterCodes.Add(new Country {Name = "Andorra", Code = "AD"});
			_threeLetterCodes.Add(new Country {Name = "United Arab Emirates", Code = "AE"});
			_threeLetterCodes.Add(new Country {Name = "Afghanistan", Code = "AF"});
			_threeLetterCodes.Add(new Country {Name = "Antigua and Barbuda", Code = "AG"});
			_threeLetterCodes.Add(new Country {Name = "Anguilla", Code = "AI"});
			_threeLetterCodes.Add(new Country {Name = "Albania", Code = "AL"});
			_threeLetterCodes.Add(new Country {Name = "Armenia", Code = "AM"});
			_threeLetterCodes.Add(new Country {Name = "Angola", Code = "AO"});
			// Not every entry is a sovereign state. Antarctica, uninhabited islands and dependent
			// territories appear alongside countries, each with its own Code.
			_threeLetterCodes.Add(new Country {Name = "Antarctica", Code = "AQ"});
			_threeLetterCodes.Add(new Country {Name = "Argentina", Code = "AR"});
			_threeLetterCodes.Add(new Country {Name = "American Samoa", Code = "AS"});
			_threeLetterCodes.Add(new Country {Name = "Austria", Code = "AT"});
			_threeLetterCodes.Add(new Country {Name = "Australia", Code = "AU"});
			_threeLetterCodes.Add(new Country {Name = "Aruba", Code = "AW"});
			// Several Names contain non-ASCII letters, such as Å here and é, ô and ç further down.
			// The source file's encoding has to keep them intact, and under ordinal comparison a
			// plain ASCII input such as "Aland Islands" will not match this Name.
			_threeLetterCodes.Add(new Country {Name = "Åland Islands", Code = "AX"});
			_threeLetterCodes.Add(new Country {Name = "Azerbaijan", Code = "AZ"});
			_threeLetterCodes.Add(new Country {Name = "Bosnia and Herzegovina", Code = "BA"});
			_threeLetterCodes.Add(new Country {Name = "Barbados", Code = "BB"});
			_threeLetterCodes.Add(new Country {Name = "Bangladesh", Code = "BD"});
			_threeLetterCodes.Add(new Country {Name = "Belgium", Code = "BE"});
			_threeLetterCodes.Add(new Country {Name = "Burkina Faso", Code = "BF"});
			_threeLetterCodes.Add(new Country {Name = "Bulgaria", Code = "BG"});
			_threeLetterCodes.Add(new Country {Name = "Bahrain", Code = "BH"});
			_threeLetterCodes.Add(new Country {Name = "Burundi", Code = "BI"});
			_threeLetterCodes.Add(new Country {Name = "Benin", Code = "BJ"});
			_threeLetterCodes.Add(new Country {Name = "Saint Barthélemy", Code = "BL"});
			_threeLetterCodes.Add(new Country {Name = "Bermuda", Code = "BM"});
			_threeLetterCodes.Add(new Country {Name = "Brunei Darussalam", Code = "BN"});
			// Some Names carry a parenthesised qualifier inside the string. An exact match on
			// "Bolivia" finds nothing, while a substring match finds this entry.
			_threeLetterCodes.Add(new Country {Name = "Bolivia (Plurinational State of)", Code = "BO"});
			_threeLetterCodes.Add(new Country {Name = "Bonaire, Sint Eustatius and Saba", Code = "BQ"});
			_threeLetterCodes.Add(new Country {Name = "Brazil", Code = "BR"});
			_threeLetterCodes.Add(new Country {Name = "Bahamas", Code = "BS"});
			_threeLetterCodes.Add(new Country {Name = "Bhutan", Code = "BT"});
			_threeLetterCodes.Add(new Country {Name = "Bouvet Island", Code = "BV"});
			_threeLetterCodes.Add(new Country {Name = "Botswana", Code = "BW"});
			_threeLetterCodes.Add(new Country {Name = "Belarus", Code = "BY"});
			_threeLetterCodes.Add(new Country {Name = "Belize", Code = "BZ"});
			_threeLetterCodes.Add(new Country {Name = "Canada", Code = "CA"});
			_threeLetterCodes.Add(new Country {Name = "Cocos (Keeling) Islands", Code = "CC"});
			// Commas are part of the Name itself, as in "Congo, Democratic Republic of the". A
			// substring search for "Congo" returns two entries, CD here and CG two lines below, so
			// Name is not a unique key for partial matches, while Code is unique.
			_threeLetterCodes.Add(new Country {Name = "Congo, Democratic Republic of the", Code = "CD"});
			_threeLetterCodes.Add(new Country {Name = "Central African Republic", Code = "CF"});
			_threeLetterCodes.Add(new Country {Name = "Congo", Code = "CG"});
			// The letters of a Code need not match the English Name: CH is Switzerland. Sorting by
			// Code therefore places it between Congo and Côte d'Ivoire rather than near Sweden.
			_threeLetterCodes.Add(new Country {Name = "Switzerland", Code = "CH"});
			// The apostrophe is part of the string value, and the same holds for the two Names
			// below that contain "People's". Any code that writes Name into quoted text, such as
			// markup or a script literal, has to escape it.
			_threeLetterCodes.Add(new Country {Name = "Côte d'Ivoire", Code = "CI"});
			_threeLetterCodes.Add(new Country {Name = "Cook Islands", Code = "CK"});
			_threeLetterCodes.Add(new Country {Name = "Chile", Code = "CL"});
			_threeLetterCodes.Add(new Country {Name = "Cameroon", Code = "CM"});
			_threeLetterCodes.Add(new Country {Name = "China", Code = "CN"});
			_threeLetterCodes.Add(new Country {Name = "Colombia", Code = "CO"});
			_threeLetterCodes.Add(new Country {Name = "Costa Rica", Code = "CR"});
			_threeLetterCodes.Add(new Country {Name = "Cuba", Code = "CU"});
			_threeLetterCodes.Add(new Country {Name = "Cabo Verde", Code = "CV"});
			_threeLetterCodes.Add(new Country {Name = "Curaçao", Code = "CW"});
			_threeLetterCodes.Add(new Country {Name = "Christmas Island", Code = "CX"});
			_threeLetterCodes.Add(new Country {Name = "Cyprus", Code = "CY"});
			_threeLetterCodes.Add(new Country {Name = "Czechia", Code = "CZ"});
			// DE follows CZ because the ordering is by Code, so Germany sits here, far from where
			// its Name would fall in alphabetical order.
			_threeLetterCodes.Add(new Country {Name = "Germany", Code = "DE"});
			_threeLetterCodes.Add(new Country {Name = "Djibouti", Code = "DJ"});
			_threeLetterCodes.Add(new Country {Name = "Denmark", Code = "DK"});
			_threeLetterCodes.Add(new Country {Name = "Dominica", Code = "DM"});
			// "Dominica" (DM) is a prefix of "Dominican Republic" (DO), so a StartsWith match on
			// "Dominica" hits both entries.
			_threeLetterCodes.Add(new Country {Name = "Dominican Republic", Code = "DO"});
			_threeLetterCodes.Add(new Country {Name = "Algeria", Code = "DZ"});
			_threeLetterCodes.Add(new Country {Name = "Ecuador", Code = "EC"});
			_threeLetterCodes.Add(new Country {Name = "Estonia", Code = "EE"});
			_threeLetterCodes.Add(new Country {Name = "Egypt", Code = "EG"});
			_threeLetterCodes.Add(new Country {Name = "Western Sahara", Code = "EH"});
			_threeLetterCodes.Add(new Country {Name = "Eritrea", Code = "ER"});
			_threeLetterCodes.Add(new Country {Name = "Spain", Code = "ES"});
			_threeLetterCodes.Add(new Country {Name = "Ethiopia", Code = "ET"});
			_threeLetterCodes.Add(new Country {Name = "Finland", Code = "FI"});
			_threeLetterCodes.Add(new Country {Name = "Fiji", Code = "FJ"});
			_threeLetterCodes.Add(new Country {Name = "Falkland Islands (Malvinas)", Code = "FK"});
			_threeLetterCodes.Add(new Country {Name = "Micronesia (Federated States of)", Code = "FM"});
			_threeLetterCodes.Add(new Country {Name = "Faroe Islands", Code = "FO"});
			_threeLetterCodes.Add(new Country {Name = "France", Code = "FR"});
			_threeLetterCodes.Add(new Country {Name = "Gabon", Code = "GA"});
			// At 52 characters this is the longest Name in the list, so any fixed-width display of
			// Name must allow for that length.
			_threeLetterCodes.Add(new Country {Name = "United Kingdom of Great Britain and Northern Ireland", Code = "GB"});
			_threeLetterCodes.Add(new Country {Name = "Grenada", Code = "GD"});
			_threeLetterCodes.Add(new Country {Name = "Georgia", Code = "GE"});
			_threeLetterCodes.Add(new Country {Name = "French Guiana", Code = "GF"});
			_threeLetterCodes.Add(new Country {Name = "Guernsey", Code = "GG"});
			_threeLetterCodes.Add(new Country {Name = "Ghana", Code = "GH"});
			_threeLetterCodes.Add(new Country {Name = "Gibraltar", Code = "GI"});
			_threeLetterCodes.Add(new Country {Name = "Greenland", Code = "GL"});
			_threeLetterCodes.Add(new Country {Name = "Gambia", Code = "GM"});
			// "Guinea" also occurs inside three other Names (GQ, GW and PG), so only an exact
			// match on Name singles out this entry.
			_threeLetterCodes.Add(new Country {Name = "Guinea", Code = "GN"});
			_threeLetterCodes.Add(new Country {Name = "Guadeloupe", Code = "GP"});
			_threeLetterCodes.Add(new Country {Name = "Equatorial Guinea", Code = "GQ"});
			_threeLetterCodes.Add(new Country {Name = "Greece", Code = "GR"});
			_threeLetterCodes.Add(new Country {Name = "South Georgia and the South Sandwich Islands", Code = "GS"});
			_threeLetterCodes.Add(new Country {Name = "Guatemala", Code = "GT"});
			_threeLetterCodes.Add(new Country {Name = "Guam", Code = "GU"});
			_threeLetterCodes.Add(new Country {Name = "Guinea-Bissau", Code = "GW"});
			_threeLetterCodes.Add(new Country {Name = "Guyana", Code = "GY"});
			_threeLetterCodes.Add(new Country {Name = "Hong Kong", Code = "HK"});
			_threeLetterCodes.Add(new Country {Name = "Heard Island and McDonald Islands", Code = "HM"});
			_threeLetterCodes.Add(new Country {Name = "Honduras", Code = "HN"});
			_threeLetterCodes.Add(new Country {Name = "Croatia", Code = "HR"});
			_threeLetterCodes.Add(new Country {Name = "Haiti", Code = "HT"});
			_threeLetterCodes.Add(new Country {Name = "Hungary", Code = "HU"});
			_threeLetterCodes.Add(new Country {Name = "Indonesia", Code = "ID"});
			_threeLetterCodes.Add(new Country {Name = "Ireland", Code = "IE"});
			_threeLetterCodes.Add(new Country {Name = "Israel", Code = "IL"});
			_threeLetterCodes.Add(new Country {Name = "Isle of Man", Code = "IM"});
			_threeLetterCodes.Add(new Country {Name = "India", Code = "IN"});
			_threeLetterCodes.Add(new Country {Name = "British Indian Ocean Territory", Code = "IO"});
			_threeLetterCodes.Add(new Country {Name = "Iraq", Code = "IQ"});
			_threeLetterCodes.Add(new Country {Name = "Iran (Islamic Republic of)", Code = "IR"});
			_threeLetterCodes.Add(new Country {Name = "Iceland", Code = "IS"});
			_threeLetterCodes.Add(new Country {Name = "Italy", Code = "IT"});
			_threeLetterCodes.Add(new Country {Name = "Jersey", Code = "JE"});
			_threeLetterCodes.Add(new Country {Name = "Jamaica", Code = "JM"});
			_threeLetterCodes.Add(new Country {Name = "Jordan", Code = "JO"});
			_threeLetterCodes.Add(new Country {Name = "Japan", Code = "JP"});
			_threeLetterCodes.Add(new Country {Name = "Kenya", Code = "KE"});
			_threeLetterCodes.Add(new Country {Name = "Kyrgyzstan", Code = "KG"});
			_threeLetterCodes.Add(new Country {Name = "Cambodia", Code = "KH"});
			_threeLetterCodes.Add(new Country {Name = "Kiribati", Code = "KI"});
			_threeLetterCodes.Add(new Country {Name = "Comoros", Code = "KM"});
			_threeLetterCodes.Add(new Country {Name = "Saint Kitts and Nevis", Code = "KN"});
			// The two Korea entries take different forms: this one uses parentheses and the next
			// uses a comma. A rule that strips such qualifiers to get a short name has to handle
			// both forms.
			_threeLetterCodes.Add(new Country {Name = "Korea (Democratic People's Republic of)", Code = "KP"});
			_threeLetterCodes.Add(new Country {Name = "Korea, Republic of", Code = "KR"});
			_threeLetterCodes.Add(new Country {Name = "Kuwait", Code = "KW"});
			_threeLetterCodes.Add(new Country {Name = "Cayman Islands", Code = "KY"});
			_threeLetterCodes.Add(new Country {Name = "Kazakhstan", Code = "KZ"});
			_threeLetterCodes.Add(new Country {Name = "Lao People's Democratic Republic", Code = "LA"});
			_threeLetterCodes.Add(new Country {Name = "Lebanon", Code = "LB"});
			_threeLetterCodes.Add(new Country {Name = "Saint Lucia", Code = "LC"});
			_threeLetterCodes.Add(new Country {Name = "Liechtenstein", Code = "LI"});
			_threeLetterCodes.Add(new Country {Name = "Sri Lanka", Code = "LK"});
			_threeLetterCodes.Add(new Country {Name = "Liberia", Code = "LR"});
			_threeLetterCodes.Add(new Country {Name = "Lesotho", Code = "LS"});
			_threeLetterCodes.Add(new Country {Name = "Lithuania", Code = "LT"});
			_threeLetterCodes.Add(new Country {Name = "Luxembourg", Code = "LU"});
			_threeLetterCodes.Add(new Country {Name = "Latvia", Code = "LV"});
			_threeLetterCodes.Add(new Country {Name = "Libya", Code = "LY"});
			_threeLetterCodes.Add(new Country {Name = "Morocco", Code = "MA"});
			_threeLetterCodes.Add(new Country {Name = "Monaco", Code = "MC"});
			_threeLetterCodes.Add(new Country {Name = "Moldova, Republic of", Code = "MD"});
			_threeLetterCodes.Add(new Country {Name = "Montenegro", Code = "ME"});
			_threeLetterCodes.Add(new Country {Name = "Saint Martin (French part)", Code = "MF"});
			_threeLetterCodes.Add(new Country {Name = "Madagascar", Code = "MG"});
			_threeLetterCodes.Add(new Country {Name = "Marshall Islands", Code = "MH"});
			_threeLetterCodes.Add(new Country {Name = "North Macedonia", Code = "MK"});
			_threeLetterCodes.Add(new Country {Name = "Mali", Code = "ML"});
			_threeLetterCodes.Add(new Country {Name = "Myanmar", Code = "MM"});
			_threeLetterCodes.Add(new Country {Name = "Mongolia", Code = "MN"});
			_threeLetterCodes.Add(new Country {Name = "Macao", Code = "MO"});
			_threeLetterCodes.Add(new Country {Name = "Northern Mariana Islands", Code = "MP"});
			_threeLetterCodes.Add(new Country {Name = "Martinique", Code = "MQ"});
			_threeLetterCodes.Add(new Country {Name = "Mauritania", Code = "MR"});
			_threeLetterCodes.Add(new Country {Name = "Montserrat", Code = "MS"});
			_threeLetterCodes.Add(new Country {Name = "Malta", Code = "MT"});
			_threeLetterCodes.Add(new Country {Name = "Mauritius", Code = "MU"});
			_threeLetterCodes.Add(new Country {Name = "Maldives", Code = "MV"});
			_threeLetterCodes.Add(new Country {Name = "Malawi", Code = "MW"});
			_threeLetterCodes.Add(new Country {Name = "Mexico", Code = "MX"});
			_threeLetterCodes.Add(new Country {Name = "Malaysia", Code = "MY"});
			_threeLetterCodes.Add(new Country {Name = "Mozambique", Code = "MZ"});
			_threeLetterCodes.Add(new Country {Name = "Namibia", Code = "NA"});
			_threeLetterCodes.Add(new Country {Name = "New Caledonia", Code = "NC"});
			// "Niger" is a prefix of "Nigeria" two lines below, so an exact comparison is needed
			// to tell NE from NG by Name.
			_threeLetterCodes.Add(new Country {Name = "Niger", Code = "NE"});
			_threeLetterCodes.Add(new Country {Name = "Norfolk Island", Code = "NF"});
			_threeLetterCodes.Add(new Country {Name = "Nigeria", Code = "NG"});
			_threeLetterCodes.Add(new Country {Name = "Nicaragua", Code = "NI"});
			_threeLetterCodes.Add(new Country {Name = "Netherlands", Code = "NL"});
			_threeLetterCodes.Add(new Country {Name = "Norway", Code = "NO"});
			_threeLetterCodes.Add(new Country {Name = "Nepal", Code = "NP"});
			_threeLetterCodes.Add(new Country {Name = "Nauru", Code = "NR"});
			_threeLetterCodes.Add(new Country {Name = "Niue", Code = "NU"});
			_threeLetterCodes.Add(new Country {Name = "New Zealand", Code = "NZ"});
			_threeLetterCodes.Add(new Country {Name = "Oman", Code = "OM"});
			_threeLetterCodes.Add(new Country {Name = "Panama", Code = "PA"});
			_threeLetterCodes.Add(new Country {Name = "Peru", Code = "PE"});
			_threeLetterCodes.Add(new Country {Name = "French Polynesia", Code = "PF"});
			_threeLetterCodes.Add(new Country {Name = "Papua New Guinea", Code = "PG"});
			_threeLetterCodes.Add(new Country {Name = "Philippines", Code = "PH"});
			_threeLetterCodes.Add(new Country {Name = "Pakistan", Code = "PK"});
			_threeLetterCodes.Add(new Country {Name = "Poland", Code = "PL"});
			_threeLetterCodes.Add(new Country {Name = "Saint Pierre and Miquelon", Code = "PM"});
			_threeLetterCodes.Add(new Country {Name = "Pitcairn", Code = "PN"});
			_threeLetterCodes.Add(new Country {Name = "Puerto Rico", Code = "PR"});
			_threeLetterCodes.Add(new Country {Name = "Palestine, State of", Code = "PS"});
			_threeLetterCodes.Add(new Country {Name = "Portugal", Code = "PT"});
			_threeLetterCodes.Add(new Country {Name = "Palau", Code = "PW"});
			_threeLetterCodes.Add(new Country {Name = "Paraguay", Code = "PY"});
			_threeLetterCodes.Add(new Country {Name = "Qatar", Code = "QA"});
			_threeLetterCodes.Add(new Country {Name = "Réunion", Code = "RE"});
			_threeLetterCodes.Add(new Country {Name = "Romania", Code = "RO"});
			_threeLetterCodes.Add(new Country {Name = "Serbia", Code = "RS"});
			_threeLetterCodes.Add(new Country {Name = "Russian Federation", Code = "RU"});
			_threeLetterCodes.Add(new Country {Name = "Rwanda", Code = "RW"});
			_threeLetterCodes.Add(new Country {Name = "Saudi Arabia", Code = "SA"});
			_threeLetterCodes.Add(new Country {Name = "Solomon Islands", Code = "SB"});
			_threeLetterCodes.Add(new Country {Name = "Seychelles", Code = "SC"});
			// "Sudan" also occurs inside "South Sudan" (SS) further down, so a substring match on
			// it returns both entries.
			_threeLetterCodes.Add(new Country {Name = "Sudan", Code = "SD"});
			_threeLetterCodes.Add(new Country {Name = "Sweden", Code = "SE"});
			_threeLetterCodes.Add(new Country {Name = "Singapore", Code = "SG"});
			_threeLetterCodes.Add(new Country {Name = "Saint Helena, Ascension and Tristan da Cunha", Code = "SH"});
			_threeLetterCodes.Add(new Country {Name = "Slovenia", Code = "SI"});
			_threeLetterCodes.Add(new Country {Name = "Svalbard and Jan Mayen", Code = "SJ"});
			_threeLetterCodes.Add(new Country {Name = "Slovakia", Code = "SK"});
			_threeLetterCodes.Add(new Country {Name = "Sierra Leone", Code = "SL"});
			_threeLetterCodes.Add(new Country {Name = "San Marino", Code = "SM"});
			_threeLetterCodes.Add(new Country {Name = "Senegal", Code = "SN"});
			_threeLetterCodes.Add(new Country {Name = "Somalia", Code = "SO"});
			_threeLetterCodes.Add(new Country {Name = "Suriname", Code = "SR"});
			_threeLetterCodes.Add(new Country {Name = "South Sudan", Code = "SS"});
			_threeLetterCodes.Add(new Country {Name = "Sao Tome and Principe", Code = "ST"});
			_threeLetterCodes.Add(new Country {Name = "El Salvador", Code = "SV"});
			_threeLetterCodes.Add(new Country {Name = "Sint Maarten (Dutch part)", Code = "SX"});
			_threeLetterCodes.Add(new Country {Name = "Syrian Arab Republic", Code = "SY"});
			_threeLetterCodes.Add(new Country {Name = "Eswatini", Code = "SZ"});
			_threeLetterCodes.Add(new Country {Name = "Turks and Caicos Islands", Code = "TC"});
			_threeLetterCodes.Add(new Country {Name = "Chad", Code = "TD"});
			_threeLetterCodes.Add(new Country {Name = "French Southern Territories", Code = "TF"});
			_threeLetterCodes.Add(new Country {Name = "Togo", Code = "TG"});
			_threeLetterCodes.Add(new Country {Name = "Thailand", Code = "TH"});
			_threeLetterCodes.Add(new Country {Name = "Tajikistan", Code = "TJ"});
			_threeLetterCodes.Add(new Country {Name = "Tokelau", Code = "TK"});
			_threeLetterCodes.Add(new Country {Name = "Timor-Leste", Code = "TL"});
			_threeLetterCodes.Add(new Country {Name = "Turkmenistan", Code = "TM"});
			_threeLetterCodes.Add(new Country {Name = "Tunisia", Code = "TN"});
			_threeLetterCodes.Add(new Country {Name = "Tonga", Code = "TO"});
			_threeLetterCodes.Add(new Country {Name = "Turkey", Code = "TR"});
			_threeLetterCodes.Add(new Country {Name = "Trinidad and Tobago", Code = "TT"});
			_threeLetterCodes.Add(new Country {Name = "Tuvalu", Code = "TV"});
			_threeLetterCodes.Add(new Country {Name = "Taiwan, Province of China", Code = "TW"});
			_threeLetterCodes.Add(new Country {Name = "Tanzania, United Republic of", Code = "TZ"});
			_threeLetterCodes.Add(new Country {Name = "Ukraine", Code = "UA"});
			_threeLetterCodes.Add(new Country {Name = "Uganda", Code = "UG"});
			_threeLetterCodes.Add(new Country {Name = "United States Minor Outlying Islands", Code = "UM"});
			// Example lookup by Code: searching for "US" reaches this entry and yields "United
			// States of America". Because Code values are unique and stored in ascending ordinal
			// order, such a lookup finds at most one entry, and a binary search by Code with
			// ordinal comparison also works.
			_threeLetterCodes.Add(new Country {Name = "United States of America", Code = "US"});
			_threeLetterCodes.Add(new Country {Name = "Uruguay", Code = "UY"});
			_threeLetterCodes.Add(new Country {Name = "Uzbekistan", Code = "UZ"});
			_threeLetterCodes.Add(new Country {Name = "Holy See", Code = "VA"});
			_threeLetterCodes.Add(new Country {Name = "Saint Vincent and the Grenadines", Code = "VC"});
			_threeLetterCodes.Add(new Country {Name = "Venezuela (Bolivarian Republic of)", Code = "VE"});
			// The two Virgin Islands entries share their leading words and differ only in the
			// parenthesised part, so a match on the leading words alone returns both.
			_threeLetterCodes.Add(new Country {Name = "Virgin Islands (British)", Code = "VG"});
			_threeLetterCodes.Add(new Country {Name = "Virgin Islands (U.S.)", Code = "VI"});
			_threeLetterCodes.Add(new Country {Name = "Viet Nam", Code = "VN"});
			_threeLetterCodes.Add(new Country {Name = "Vanuatu", Code = "VU"});
			_threeLetterCodes.Add(new Country {Name = "Wallis and Futuna", Code = "WF"});
			_threeLetterCodes.Add(new Country {Name = "Samoa", Code = "WS"});
			_threeLetterCodes.Add(new Country {Name = "Yemen", Code = "YE"});
			_threeLetterCodes.Add(new Country {Name = "Mayotte", Code = "YT"});
			_threeLetterCodes.Add(new Country {Name = "South Africa", Code = "ZA"});
			_threeLetterCodes.Add(new Country {Name = "Zambia", Code = "ZM"});
			// Last entry, at index 248, which gives 249 entries in all. A new entry whose Code
			// sorts after ZW would go after this line.
			_threeLetterCodes.Add(new Country {Name = "Zimbabwe", Code = "ZW"});
		}
	}
}
