/*
 * Maps two-letter country codes to Country objects using a table that is built once per process.
 * The static constructor fills a static dictionary before any member of the class is first used,
 * so Get can be called straight away without going through Instance. Get upper-cases the code and
 * looks it up with ordinal comparison, returning null for empty or unknown codes. Instance lazily
 * creates a single object of the class, but that object holds no state of its own. All data lives
 * in the static dictionary, and the only member that reads it, Get, is static.
 */
namespace Dalrotix.Core.GeoLocation
{
    using System;
    using System.Collections.Generic;
    using Dalrotix.WebsiteAuditor.Contracts.GeoLocation;
    /// <summary>
    /// Sealed, with a private constructor, so no subclass or outside code can create instances and
    /// the only object comes from Instance; because the lookup data and Get are static, that object
    /// is not needed to perform a lookup.
    /// </summary>
    public sealed class CountryLookup
    {
        /// <summary>
        /// Keyed by upper-case two-letter code with ordinal comparison, filled only by
        /// BuildLookupDictionary and only read afterwards. Every key is stored in upper case and
        /// Get upper-cases its input, so a key added here in lower or mixed case could never be
        /// matched.
        /// </summary>
        private static Dictionary<string, Country> _countries;
        /// <summary>
        /// Holds the single object returned by Instance; it stays null until Instance is first
        /// read.
        /// </summary>
        private static CountryLookup _instance;

        /// <summary>
        /// Reading this is not required before calling Get, because the table is built by the
        /// static constructor, not by this getter.
        /// </summary>
        public static CountryLookup Instance
        {
            get
            {
                // The object is created on the first read and reused after that, so later reads
                // return the same reference.
                if (_instance == null)
                {
                    _instance = new CountryLookup();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs once, before the first access to any static member and before the first instance is
        /// created, so _countries is already filled by the time Get or Instance runs. If
        /// BuildLookupDictionary throws, for example on a duplicate key, the runtime wraps the
        /// error in a TypeInitializationException, and every later use of the class fails the same
        /// way.
        /// </summary>
        static CountryLookup()
        {
            BuildLookupDictionary();
        }

        /// <summary>
        /// Empty and private; the class keeps no per-object state, so construction does nothing
        /// beyond giving Instance something to return.
        /// </summary>
        private CountryLookup()
        {
        }

        /// <summary>
        /// Returns the Country stored for a code, or null when the code is null, empty or not in
        /// the table. The stored reference itself is returned, so every call for the same key hands
        /// back the same object rather than a fresh one.
        /// </summary>
        public static Country Get(string code)
        {
            // Null and empty are rejected first because ToUpperInvariant cannot be called on null,
            // and no empty key is ever stored; whitespace does not count as empty, so " " falls
            // through and simply misses.
            if (string.IsNullOrEmpty(code))
            {
                // Callers must treat this null the same way as the null returned for an unknown
                // code; no exception is raised for a missing or unmatched code.
                return null;
            }

            // The input is upper-cased with the invariant culture, so the result does not depend
            // on the current culture: "it" becomes "IT" and finds Italy. No trimming is done, so "
            // gb" or "GB " returns null, as do three-letter forms such as "GBR". On a miss,
            // TryGetValue leaves country at its default of null, which is what the method returns,
            // so the bool result is not checked.
            _countries.TryGetValue(code.ToUpperInvariant(), out var country);
            return country;
        }

        /// <summary>
        /// Fills _countries with one entry per code; it is called only from the static constructor,
        /// which guarantees it runs once. Dictionary.Add throws on a repeated key, so adding a code
        /// that already exists here breaks type initialisation rather than silently replacing the
        /// earlier entry. Entries are listed in code order for readability only, and lookups do not
        /// depend on that order.
        /// </summary>
        private static void BuildLookupDictionary()
        {
            // Ordinal comparison matches keys by exact character values; lookups ignore case only
            // because Get upper-cases its input, not because of this comparer.
            _countries = new Dictionary<string, Country>(StringComparer.Ordinal);
            // Each Country value is created once here and lives for the rest of the process. Get
            // hands these same objects to every caller, so any change a caller makes to a returned
            // object's properties would be seen by all later lookups of that code.
            _countries.Add("AD", new Country() {Name = "Andorra", Code = "AD"});
            _countries.Add("AE", new Country() {Name = "United Arab Emirates", Code = "AE"});
            _countries.Add("AF", new Country() {Name = "Afghanistan", Code = "AF"});
            _countries.Add("AG", new Country() {Name = "Antigua and Barbuda", Code = "AG"});
            _countries.Add("AI", new Country() {Name = "Anguilla", Code = "AI"});
            _countries.Add("AL", new Country() {Name = "Albania", Code = "AL"});
            _countries.Add("AM", new Country() {Name = "Armenia", Code = "AM"});
            _countries.Add("AO", new Country() {Name = "Angola", Code = "AO"});
            // The table lists territories and areas as well as states, so a successful lookup only
            // shows that the code is listed, not what kind of place it names.
            _countries.Add("AQ", new Country() {Name = "Antarctica", Code = "AQ"});
            _countries.Add("AR", new Country() {Name = "Argentina", Code = "AR"});
            _countries.Add("AS", new Country() {Name = "American Samoa", Code = "AS"});
            _countries.Add("AT", new Country() {Name = "Austria", Code = "AT"});
            _countries.Add("AU", new Country() {Name = "Australia", Code = "AU"});
            _countries.Add("AW", new Country() {Name = "Aruba", Code = "AW"});
            // Several Name values contain non-ASCII letters (this one and those for BL, CI, CW and
            // RE). They reach the compiled strings intact only if the source file is saved in an
            // encoding that preserves them, such as UTF-8.
            _countries.Add("AX", new Country() {Name = "Åland Islands", Code = "AX"});
            _countries.Add("AZ", new Country() {Name = "Azerbaijan", Code = "AZ"});
            _countries.Add("BA", new Country() {Name = "Bosnia and Herzegovina", Code = "BA"});
            _countries.Add("BB", new Country() {Name = "Barbados", Code = "BB"});
            _countries.Add("BD", new Country() {Name = "Bangladesh", Code = "BD"});
            _countries.Add("BE", new Country() {Name = "Belgium", Code = "BE"});
            _countries.Add("BF", new Country() {Name = "Burkina Faso", Code = "BF"});
            _countries.Add("BG", new Country() {Name = "Bulgaria", Code = "BG"});
            _countries.Add("BH", new Country() {Name = "Bahrain", Code = "BH"});
            _countries.Add("BI", new Country() {Name = "Burundi", Code = "BI"});
            _countries.Add("BJ", new Country() {Name = "Benin", Code = "BJ"});
            _countries.Add("BL", new Country() {Name = "Saint Barthélemy", Code = "BL"});
            _countries.Add("BM", new Country() {Name = "Bermuda", Code = "BM"});
            _countries.Add("BN", new Country() {Name = "Brunei Darussalam", Code = "BN"});
            // Some names carry a qualifier in parentheses or after a comma, as here and in the
            // entries for CD, KR, MD, PS, TW and TZ. These are display strings only, since Get
            // never matches against Name.
            _countries.Add("BO", new Country() {Name = "Bolivia (Plurinational State of)", Code = "BO"});
            // This entry is split over two lines only for length; it works like its neighbours.
            _countries.Add("BQ",
                new Country() {Name = "Bonaire, Sint Eustatius and Saba", Code = "BQ"});
            _countries.Add("BR", new Country() {Name = "Brazil", Code = "BR"});
            _countries.Add("BS", new Country() {Name = "Bahamas", Code = "BS"});
            _countries.Add("BT", new Country() {Name = "Bhutan", Code = "BT"});
            _countries.Add("BV", new Country() {Name = "Bouvet Island", Code = "BV"});
            _countries.Add("BW", new Country() {Name = "Botswana", Code = "BW"});
            _countries.Add("BY", new Country() {Name = "Belarus", Code = "BY"});
            _countries.Add("BZ", new Country() {Name = "Belize", Code = "BZ"});
            _countries.Add("CA", new Country() {Name = "Canada", Code = "CA"});
            _countries.Add("CC", new Country() {Name = "Cocos (Keeling) Islands", Code = "CC"});
            _countries.Add("CD", new Country() {Name = "Congo, Democratic Republic of the", Code = "CD"});
            _countries.Add("CF", new Country() {Name = "Central African Republic", Code = "CF"});
            // This Name is just "Congo" while CD's begins with "Congo,", so the Code, not the
            // Name, is the dependable way to tell the two apart.
            _countries.Add("CG", new Country() {Name = "Congo", Code = "CG"});
            _countries.Add("CH", new Country() {Name = "Switzerland", Code = "CH"});
            _countries.Add("CI", new Country() {Name = "Côte d'Ivoire", Code = "CI"});
            _countries.Add("CK", new Country() {Name = "Cook Islands", Code = "CK"});
            _countries.Add("CL", new Country() {Name = "Chile", Code = "CL"});
            _countries.Add("CM", new Country() {Name = "Cameroon", Code = "CM"});
            _countries.Add("CN", new Country() {Name = "China", Code = "CN"});
            _countries.Add("CO", new Country() {Name = "Colombia", Code = "CO"});
            _countries.Add("CR", new Country() {Name = "Costa Rica", Code = "CR"});
            _countries.Add("CU", new Country() {Name = "Cuba", Code = "CU"});
            _countries.Add("CV", new Country() {Name = "Cabo Verde", Code = "CV"});
            _countries.Add("CW", new Country() {Name = "Curaçao", Code = "CW"});
            _countries.Add("CX", new Country() {Name = "Christmas Island", Code = "CX"});
            _countries.Add("CY", new Country() {Name = "Cyprus", Code = "CY"});
            _countries.Add("CZ", new Country() {Name = "Czechia", Code = "CZ"});
            _countries.Add("DE", new Country() {Name = "Germany", Code = "DE"});
            _countries.Add("DJ", new Country() {Name = "Djibouti", Code = "DJ"});
            _countries.Add("DK", new Country() {Name = "Denmark", Code = "DK"});
            _countries.Add("DM", new Country() {Name = "Dominica", Code = "DM"});
            _countries.Add("DO", new Country() {Name = "Dominican Republic", Code = "DO"});
            _countries.Add("DZ", new Country() {Name = "Algeria", Code = "DZ"});
            _countries.Add("EC", new Country() {Name = "Ecuador", Code = "EC"});
            _countries.Add("EE", new Country() {Name = "Estonia", Code = "EE"});
            _countries.Add("EG", new Country() {Name = "Egypt", Code = "EG"});
            _countries.Add("EH", new Country() {Name = "Western Sahara", Code = "EH"});
            _countries.Add("ER", new Country() {Name = "Eritrea", Code = "ER"});
            _countries.Add("ES", new Country() {Name = "Spain", Code = "ES"});
            _countries.Add("ET", new Country() {Name = "Ethiopia", Code = "ET"});
            _countries.Add("FI", new Country() {Name = "Finland", Code = "FI"});
            _countries.Add("FJ", new Country() {Name = "Fiji", Code = "FJ"});
            _countries.Add("FK", new Country() {Name = "Falkland Islands (Malvinas)", Code = "FK"});
            _countries.Add("FM", new Country() {Name = "Micronesia (Federated States of)", Code = "FM"});
            _countries.Add("FO", new Country() {Name = "Faroe Islands", Code = "FO"});
            _countries.Add("FR", new Country() {Name = "France", Code = "FR"});
            _countries.Add("GA", new Country() {Name = "Gabon", Code = "GA"});

            _countries.Add("GB", new Country() {Name = "United Kingdom", Code = "GB"});
            // The UK key gets its own Country object whose Code is GB. As a result, Get("uk") and
            // Get("GB") return objects with equal field values but different references, so code
            // comparing results by reference would treat them as different. It also means the
            // returned Code is not always the key that was looked up.
            _countries.Add("UK",
                new Country() { Name = "United Kingdom", Code = "GB" }); // Sometimes UK is used as a code instead of GB, so map UK to GB

            _countries.Add("GD", new Country() {Name = "Grenada", Code = "GD"});
            _countries.Add("GE", new Country() {Name = "Georgia", Code = "GE"});
            _countries.Add("GF", new Country() {Name = "French Guiana", Code = "GF"});
            _countries.Add("GG", new Country() {Name = "Guernsey", Code = "GG"});
            _countries.Add("GH", new Country() {Name = "Ghana", Code = "GH"});
            _countries.Add("GI", new Country() {Name = "Gibraltar", Code = "GI"});
            _countries.Add("GL", new Country() {Name = "Greenland", Code = "GL"});
            _countries.Add("GM", new Country() {Name = "Gambia", Code = "GM"});
            _countries.Add("GN", new Country() {Name = "Guinea", Code = "GN"});
            _countries.Add("GP", new Country() {Name = "Guadeloupe", Code = "GP"});
            _countries.Add("GQ", new Country() {Name = "Equatorial Guinea", Code = "GQ"});
            _countries.Add("GR", new Country() {Name = "Greece", Code = "GR"});
            _countries.Add("GS", new Country() {Name = "South Georgia and the South Sandwich Islands", Code = "GS"});
            _countries.Add("GT", new Country() {Name = "Guatemala", Code = "GT"});
            _countries.Add("GU", new Country() {Name = "Guam", Code = "GU"});
            _countries.Add("GW", new Country() {Name = "Guinea-Bissau", Code = "GW"});
            _countries.Add("GY", new Country() {Name = "Guyana", Code = "GY"});
            _countries.Add("HK", new Country() {Name = "Hong Kong", Code = "HK"});
            _countries.Add("HM", new Country() {Name = "Heard Island and McDonald Islands", Code = "HM"});
            _countries.Add("HN", new Country() {Name = "Honduras", Code = "HN"});
            _countries.Add("HR", new Country() {Name = "Croatia", Code = "HR"});
            _countries.Add("HT", new Country() {Name = "Haiti", Code = "HT"});
            _countries.Add("HU", new Country() {Name = "Hungary", Code = "HU"});
            _countries.Add("ID", new Country() {Name = "Indonesia", Code = "ID"});
            _countries.Add("IE", new Country() {Name = "Ireland", Code = "IE"});
            _countries.Add("IL", new Country() {Name = "Israel", Code = "IL"});
            _countries.Add("IM", new Country() {Name = "Isle of Man", Code = "IM"});
            _countries.Add("IN", new Country() {Name = "India", Code = "IN"});
            _countries.Add("IO", new Country() {Name = "British Indian Ocean Territory", Code = "IO"});
            _countries.Add("IQ", new Country() {Name = "Iraq", Code = "IQ"});
            _countries.Add("IR", new Country() {Name = "Iran (Islamic Republic of)", Code = "IR"});
            _countries.Add("IS", new Country() {Name = "Iceland", Code = "IS"});
            _countries.Add("IT", new Country() {Name = "Italy", Code = "IT"});
            _countries.Add("JE", new Country() {Name = "Jersey", Code = "JE"});
            _countries.Add("JM", new Country() {Name = "Jamaica", Code = "JM"});
            _countries.Add("JO", new Country() {Name = "Jordan", Code = "JO"});
            _countries.Add("JP", new Country() {Name = "Japan", Code = "JP"});
            _countries.Add("KE", new Country() {Name = "Kenya", Code = "KE"});
            _countries.Add("KG", new Country() {Name = "Kyrgyzstan", Code = "KG"});
            _countries.Add("KH", new Country() {Name = "Cambodia", Code = "KH"});
            _countries.Add("KI", new Country() {Name = "Kiribati", Code = "KI"});
            _countries.Add("KM", new Country() {Name = "Comoros", Code = "KM"});
            _countries.Add("KN", new Country() {Name = "Saint Kitts and Nevis", Code = "KN"});
            _countries.Add("KP", new Country() {Name = "Korea (Democratic People's Republic of)", Code = "KP"});
            _countries.Add("KR", new Country() {Name = "Korea, Republic of", Code = "KR"});
            _countries.Add("KW", new Country() {Name = "Kuwait", Code = "KW"});
            _countries.Add("KY", new Country() {Name = "Cayman Islands", Code = "KY"});
            _countries.Add("KZ", new Country() {Name = "Kazakhstan", Code = "KZ"});
            _countries.Add("LA", new Country() {Name = "Lao People's Democratic Republic", Code = "LA"});
            _countries.Add("LB", new Country() {Name = "Lebanon", Code = "LB"});
            _countries.Add("LC", new Country() {Name = "Saint Lucia", Code = "LC"});
            _countries.Add("LI", new Country() {Name = "Liechtenstein", Code = "LI"});
            _countries.Add("LK", new Country() {Name = "Sri Lanka", Code = "LK"});
            _countries.Add("LR", new Country() {Name = "Liberia", Code = "LR"});
            _countries.Add("LS", new Country() {Name = "Lesotho", Code = "LS"});
            _countries.Add("LT", new Country() {Name = "Lithuania", Code = "LT"});
            _countries.Add("LU", new Country() {Name = "Luxembourg", Code = "LU"});
            _countries.Add("LV", new Country() {Name = "Latvia", Code = "LV"});
            _countries.Add("LY", new Country() {Name = "Libya", Code = "LY"});
            _countries.Add("MA", new Country() {Name = "Morocco", Code = "MA"});
            _countries.Add("MC", new Country() {Name = "Monaco", Code = "MC"});
            _countries.Add("MD", new Country() {Name = "Moldova, Republic of", Code = "MD"});
            _countries.Add("ME", new Country() {Name = "Montenegro", Code = "ME"});
            _countries.Add("MF", new Country() {Name = "Saint Martin (French part)", Code = "MF"});
            _countries.Add("MG", new Country() {Name = "Madagascar", Code = "MG"});
            _countries.Add("MH", new Country() {Name = "Marshall Islands", Code = "MH"});
            _countries.Add("MK", new Country() {Name = "North Macedonia", Code = "MK"});
            _countries.Add("ML", new Country() {Name = "Mali", Code = "ML"});
            _countries.Add("MM", new Country() {Name = "Myanmar", Code = "MM"});
            _countries.Add("MN", new Country() {Name = "Mongolia", Code = "MN"});
            _countries.Add("MO", new Country() {Name = "Macao", Code = "MO"});
            _countries.Add("MP", new Country() {Name = "Northern Mariana Islands", Code = "MP"});
            _countries.Add("MQ", new Country() {Name = "Martinique", Code = "MQ"});
            _countries.Add("MR", new Country() {Name = "Mauritania", Code = "MR"});
            _countries.Add("MS", new Country() {Name = "Montserrat", Code = "MS"});
            _countries.Add("MT", new Country() {Name = "Malta", Code = "MT"});
            _countries.Add("MU", new Country() {Name = "Mauritius", Code = "MU"});
            _countries.Add("MV", new Country() {Name = "Maldives", Code = "MV"});
            _countries.Add("MW", new Country() {Name = "Malawi", Code = "MW"});
            _countries.Add("MX", new Country() {Name = "Mexico", Code = "MX"});
            _countries.Add("MY", new Country() {Name = "Malaysia", Code = "MY"});
            _countries.Add("MZ", new Country() {Name = "Mozambique", Code = "MZ"});
            _countries.Add("NA", new Country() {Name = "Namibia", Code = "NA"});
            _countries.Add("NC", new Country() {Name = "New Caledonia", Code = "NC"});
            _countries.Add("NE", new Country() {Name = "Niger", Code = "NE"});
            _countries.Add("NF", new Country() {Name = "Norfolk Island", Code = "NF"});
            _countries.Add("NG", new Country() {Name = "Nigeria", Code = "NG"});
            _countries.Add("NI", new Country() {Name = "Nicaragua", Code = "NI"});
            _countries.Add("NL", new Country() {Name = "Netherlands", Code = "NL"});
            _countries.Add("NO", new Country() {Name = "Norway", Code = "NO"});
            _countries.Add("NP", new Country() {Name = "Nepal", Code = "NP"});
            _countries.Add("NR", new Country() {Name = "Nauru", Code = "NR"});
            _countries.Add("NU", new Country() {Name = "Niue", Code = "NU"});
            _countries.Add("NZ", new Country() {Name = "New Zealand", Code = "NZ"});
            _countries.Add("OM", new Country() {Name = "Oman", Code = "OM"});
            _countries.Add("PA", new Country() {Name = "Panama", Code = "PA"});
            _countries.Add("PE", new Country() {Name = "Peru", Code = "PE"});
            _countries.Add("PF", new Country() {Name = "French Polynesia", Code = "PF"});
            _countries.Add("PG", new Country() {Name = "Papua New Guinea", Code = "PG"});
            _countries.Add("PH", new Country() {Name = "Philippines", Code = "PH"});
            _countries.Add("PK", new Country() {Name = "Pakistan", Code = "PK"});
            _countries.Add("PL", new Country() {Name = "Poland", Code = "PL"});
            _countries.Add("PM", new Country() {Name = "Saint Pierre and Miquelon", Code = "PM"});
            _countries.Add("PN", new Country() {Name = "Pitcairn", Code = "PN"});
            _countries.Add("PR", new Country() {Name = "Puerto Rico", Code = "PR"});
            _countries.Add("PS", new Country() {Name = "Palestine, State of", Code = "PS"});
            _countries.Add("PT", new Country() {Name = "Portugal", Code = "PT"});
            _countries.Add("PW", new Country() {Name = "Palau", Code = "PW"});
            _countries.Add("PY", new Country() {Name = "Paraguay", Code = "PY"});
            _countries.Add("QA", new Country() {Name = "Qatar", Code = "QA"});
            _countries.Add("RE", new Country() {Name = "Réunion", Code = "RE"});
            _countries.Add("RO", new Country() {Name = "Romania", Code = "RO"});
            _countries.Add("RS", new Country() {Name = "Serbia", Code = "RS"});
            _countries.Add("RU", new Country() {Name = "Russian Federation", Code = "RU"});
            _countries.Add("RW", new Country() {Name = "Rwanda", Code = "RW"});
            _countries.Add("SA", new Country() {Name = "Saudi Arabia", Code = "SA"});
            _countries.Add("SB", new Country() {Name = "Solomon Islands", Code = "SB"});
            _countries.Add("SC", new Country() {Name = "Seychelles", Code = "SC"});
            _countries.Add("SD", new Country() {Name = "Sudan", Code = "SD"});
            _countries.Add("SE", new Country() {Name = "Sweden", Code = "SE"});
            _countries.Add("SG", new Country() {Name = "Singapore", Code = "SG"});
            _countries.Add("SH", new Country() {Name = "Saint Helena, Ascension and Tristan da Cunha", Code = "SH"});
            _countries.Add("SI", new Country() {Name = "Slovenia", Code = "SI"});
            _countries.Add("SJ", new Country() {Name = "Svalbard and Jan Mayen", Code = "SJ"});
            _countries.Add("SK", new Country() {Name = "Slovakia", Code = "SK"});
            _countries.Add("SL", new Country() {Name = "Sierra Leone", Code = "SL"});
            _countries.Add("SM", new Country() {Name = "San Marino", Code = "SM"});
            _countries.Add("SN", new Country() {Name = "Senegal", Code = "SN"});
            _countries.Add("SO", new Country() {Name = "Somalia", Code = "SO"});
            _countries.Add("SR", new Country() {Name = "Suriname", Code = "SR"});
            _countries.Add("SS", new Country() {Name = "South Sudan", Code = "SS"});
            _countries.Add("ST", new Country() {Name = "Sao Tome and Principe", Code = "ST"});
            _countries.Add("SV", new Country() {Name = "El Salvador", Code = "SV"});
            _countries.Add("SX", new Country() {Name = "Sint Maarten (Dutch part)", Code = "SX"});
            _countries.Add("SY", new Country() {Name = "Syrian Arab Republic", Code = "SY"});
            _countries.Add("SZ", new Country() {Name = "Eswatini", Code = "SZ"});
            _countries.Add("TC", new Country() {Name = "Turks and Caicos Islands", Code = "TC"});
            _countries.Add("TD", new Country() {Name = "Chad", Code = "TD"});
            _countries.Add("TF", new Country() {Name = "French Southern Territories", Code = "TF"});
            _countries.Add("TG", new Country() {Name = "Togo", Code = "TG"});
            _countries.Add("TH", new Country() {Name = "Thailand", Code = "TH"});
            _countries.Add("TJ", new Country() {Name = "Tajikistan", Code = "TJ"});
            _countries.Add("TK", new Country() {Name = "Tokelau", Code = "TK"});
            _countries.Add("TL", new Country() {Name = "Timor-Leste", Code = "TL"});
            _countries.Add("TM", new Country() {Name = "Turkmenistan", Code = "TM"});
            _countries.Add("TN", new Country() {Name = "Tunisia", Code = "TN"});
            _countries.Add("TO", new Country() {Name = "Tonga", Code = "TO"});
            _countries.Add("TR", new Country() {Name = "Turkey", Code = "TR"});
            _countries.Add("TT", new Country() {Name = "Trinidad and Tobago", Code = "TT"});
            _countries.Add("TV", new Country() {Name = "Tuvalu", Code = "TV"});
            _countries.Add("TW", new Country() {Name = "Taiwan, Province of China", Code = "TW"});
            _countries.Add("TZ", new Country() {Name = "Tanzania, United Republic of", Code = "TZ"});
            _countries.Add("UA", new Country() {Name = "Ukraine", Code = "UA"});
            _countries.Add("UG", new Country() {Name = "Uganda", Code = "UG"});
            _countries.Add("UM", new Country() {Name = "United States Minor Outlying Islands", Code = "UM"});
            _countries.Add("US", new Country() {Name = "United States of America", Code = "US"});
            _countries.Add("UY", new Country() {Name = "Uruguay", Code = "UY"});
            _countries.Add("UZ", new Country() {Name = "Uzbekistan", Code = "UZ"});
            _countries.Add("VA", new Country() {Name = "Holy See", Code = "VA"});
            _countries.Add("VC", new Country() {Name = "Saint Vincent and the Grenadines", Code = "VC"});
            _countries.Add("VE", new Country() {Name = "Venezuela (Bolivarian Republic of)", Code = "VE"});
            _countries.Add("VG", new Country() {Name = "Virgin Islands (British)", Code = "VG"});
            _countries.Add("VI", new Country() {Name = "Virgin Islands (U.S.)", Code = "VI"});
            _countries.Add("VN", new Country() {Name = "Viet Nam", Code = "VN"});
            _countries.Add("VU", new Country() {Name = "Vanuatu", Code = "VU"});
            _countries.Add("WF", new Country() {Name = "Wallis and Futuna", Code = "WF"});
            _countries.Add("WS", new Country() {Name = "Samoa", Code = "WS"});
            _countries.Add("YE", new Country() {Name = "Yemen", Code = "YE"});
            _countries.Add("YT", new Country() {Name = "Mayotte", Code = "YT"});
            _countries.Add("ZA", new Country() {Name = "South Africa", Code = "ZA"});
            _countries.Add("ZM", new Country() {Name = "Zambia", Code = "ZM"});
            // A new code can go at any position in this list, as long as its key is upper case and
            // not already present; as the UK entry shows, the stored Code does not have to equal
            // the key.
            _countries.Add("ZW", new Country() {Name = "Zimbabwe", Code = "ZW"});
        }
    }
}
