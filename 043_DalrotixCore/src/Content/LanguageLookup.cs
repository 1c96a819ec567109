/*
 * Builds an in-memory table that maps lowercase language codes to Language objects, and answers
 * lookups against it by code. The static constructor fills the table once, before any static
 * member or the instance is first used. Get then lowercases the caller's code and looks it up in
 * that table, returning null when the code is null, empty or not present. Instance hands out one
 * shared object, but the table and Get are both static, so lookups work through the type without
 * it. Most keys are two letters; "zh-hans" and "zh-hant" are the only longer keys.
 */
using System;
using System.Collections.Generic;

namespace Dalrotix.Core.Content
{
    /// <summary>
    /// Sealed, with a private constructor, so the only object of this type that outside code can
    /// obtain is the one that Instance creates. All lookup state lives in static fields.
    /// </summary>
    public sealed class LanguageLookup
    {
        /// <summary>
        /// A static constructor runs once, before the first access to Get, Instance or any other
        /// static member. That is why Get can use _languages without a null check. If
        /// BuildLookupDictionary throws, for example because Add meets a duplicate key, the type
        /// fails to initialise and every later use of LanguageLookup throws
        /// TypeInitializationException.
        /// </summary>
        static LanguageLookup()
        {
            BuildLookupDictionary();
        }

        /// <summary>
        /// Private, so only the Instance getter inside this class can call it. It does nothing,
        /// because the instance carries no data of its own.
        /// </summary>
        private LanguageLookup() { }


        #region implementation

        /// <summary>
        /// Filled only by BuildLookupDictionary at the end of type initialisation and only read by
        /// Get afterwards. Its keys are stored in lowercase and compared ordinally, so they match
        /// only inputs that are exactly lowercase.
        /// </summary>
        static Dictionary<string, Language> _languages;
        /// <summary>
        /// Stays null until Instance is first read. After that it holds the same object for the
        /// rest of the process.
        /// </summary>
        static LanguageLookup _instance;

        /// <summary>
        /// Lazily creates the single instance on first read and returns that same object on later
        /// reads. The object exposes no instance members, so callers that need a lookup use the
        /// static Get.
        /// </summary>
        public static LanguageLookup Instance
        {
            get
            {
                // The check is not locked. The getter simply creates the object when the field is
                // still null and otherwise reuses the stored one.
                if (_instance == null)
                {
                    _instance = new LanguageLookup();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Get a language by ISO 639-1 code 
        /// </summary>
        /// <returns>The Language or null if not found.</returns>
        public static Language Get(string code)
        {
            // Returns null for null or empty input before ToLowerInvariant is reached, which would
            // otherwise throw on a null reference. A whitespace-only code such as " " is not
            // empty, so it passes this check and then misses in the dictionary, also giving null.
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }

            // Left unassigned here. TryGetValue sets it to the found entry, or to null when the
            // key is absent.
            Language language;

            // Lowercasing with the invariant culture is what makes lookups case-insensitive,
            // because the dictionary itself compares ordinally. For example, "EN" becomes "en" and
            // finds English, and "ZH-Hant" becomes "zh-hant" and finds Chinese (Traditional).
            // "en-US" becomes "en-us", which is no key, so the result is null: there is no
            // fallback to the "en" prefix. Using the invariant culture means "IT" becomes "it"
            // whatever the current thread culture is. The boolean result is ignored because the
            // out value already carries the outcome.
            _languages.TryGetValue(code.ToLowerInvariant(), out language);

            // Returns the shared Language object stored in the table, so every caller asking for
            // the same code gets the same reference. The result is null for unknown codes.
            return language;
        }



        /// <summary>
        /// Builds the whole table in a local dictionary and assigns it to _languages only after
        /// every Add has succeeded. Get therefore never sees a half-built table. Add throws
        /// ArgumentException on a key that is already present, so a repeated code stops
        /// initialisation instead of silently replacing an entry.
        /// </summary>
        static void BuildLookupDictionary()
        {
             // The ordinal comparer matches keys character by character and ignores case rules.
             // Every key added below must therefore be lowercase, because Get lowercases its input
             // before looking it up.
             var languages = new Dictionary<string, Language>(StringComparer.Ordinal);


            // In every Add below, the dictionary key and the Code property are the same string, so
            // an entry returned by Get has a Code equal to the lowercased input. Keep the two
            // equal when adding entries. The order of the Add calls does not affect lookups, since
            // only TryGetValue reads the table.
            languages.Add("ab", new Language()
            {
                Name = "Abkhazian",
                Code = "ab"
            });


            languages.Add("aa", new Language()
            {
                Name = "Afar",
                Code = "aa"
            });


            languages.Add("af", new Language()
            {
                Name = "Afrikaans",
                Code = "af"
            });


            languages.Add("ak", new Language()
            {
                Name = "Akan",
                Code = "ak"
            });


            languages.Add("sq", new Language()
            {
                Name = "Albanian",
                Code = "sq"
            });


            languages.Add("am", new Language()
            {
                Name = "Amharic",
                Code = "am"
            });


            languages.Add("ar", new Language()
            {
                Name = "Arabic",
                Code = "ar"
            });


            languages.Add("an", new Language()
            {
                Name = "Aragonese",
                Code = "an"
            });


            languages.Add("hy", new Language()
            {
                Name = "Armenian",
                Code = "hy"
            });


            languages.Add("as", new Language()
            {
                Name = "Assamese",
                Code = "as"
            });


            languages.Add("av", new Language()
            {
                Name = "Avaric",
                Code = "av"
            });


            languages.Add("ae", new Language()
            {
                Name = "Avestan",
                Code = "ae"
            });


            languages.Add("ay", new Language()
            {
                Name = "Aymara",
                Code = "ay"
            });


            languages.Add("az", new Language()
            {
                Name = "Azerbaijani",
                Code = "az"
            });


            languages.Add("bm", new Language()
            {
                Name = "Bambara",
                Code = "bm"
            });


            languages.Add("ba", new Language()
            {
                Name = "Bashkir",
                Code = "ba"
            });


            languages.Add("eu", new Language()
            {
                Name = "Basque",
                Code = "eu"
            });


            languages.Add("be", new Language()
            {
                Name = "Belarusian",
                Code = "be"
            });


            languages.Add("bn", new Language()
            {
                Name = "Bengali",
                Code = "bn"
            });


            languages.Add("bh", new Language()
            {
                Name = "Bihari languages",
                Code = "bh"
            });


            languages.Add("bi", new Language()
            {
                Name = "Bislama",
                Code = "bi"
            });


            languages.Add("bs", new Language()
            {
                Name = "Bosnian",
                Code = "bs"
            });


            languages.Add("br", new Language()
            {
                Name = "Breton",
                Code = "br"
            });


            languages.Add("bg", new Language()
            {
                Name = "Bulgarian",
                Code = "bg"
            });


            languages.Add("my", new Language()
            {
                Name = "Burmese",
                Code = "my"
            });


            languages.Add("ca", new Language()
            {
                Name = "Catalan",
                Code = "ca"
            });


            languages.Add("ch", new Language()
            {
                Name = "Chamorro",
                Code = "ch"
            });


            languages.Add("ce", new Language()
            {
                Name = "Chechen",
                Code = "ce"
            });


            languages.Add("ny", new Language()
            {
                Name = "Chichewa, Chewa, Nyanja",
                Code = "ny"
            });


            // Plain "zh" is its own entry, separate from "zh-hans" and "zh-hant" further down.
            // Looking up "zh" returns this general entry, and a variant code never falls back to
            // it.
            languages.Add("zh", new Language()
            {
                Name = "Chinese",
                Code = "zh"
            });


            languages.Add("cv", new Language()
            {
                Name = "Chuvash",
                Code = "cv"
            });


            languages.Add("kw", new Language()
            {
                Name = "Cornish",
                Code = "kw"
            });


            languages.Add("co", new Language()
            {
                Name = "Corsican",
                Code = "co"
            });


            languages.Add("cr", new Language()
            {
                Name = "Cree",
                Code = "cr"
            });


            languages.Add("hr", new Language()
            {
                Name = "Croatian",
                Code = "hr"
            });


            languages.Add("cs", new Language()
            {
                Name = "Czech",
                Code = "cs"
            });


            languages.Add("da", new Language()
            {
                Name = "Danish",
                Code = "da"
            });


            languages.Add("dv", new Language()
            {
                Name = "Divehi",
                Code = "dv"
            });


            languages.Add("nl", new Language()
            {
                Name = "Dutch",
                Code = "nl"
            });


            languages.Add("dz", new Language()
            {
                Name = "Dzongkha",
                Code = "dz"
            });


            // Example lookup: Get("en"), Get("EN") and Get("En") all reach this key and return
            // this one object.
            languages.Add("en", new Language()
            {
                Name = "English",
                Code = "en"
            });


            languages.Add("eo", new Language()
            {
                Name = "Esperanto",
                Code = "eo"
            });


            languages.Add("et", new Language()
            {
                Name = "Estonian",
                Code = "et"
            });


            languages.Add("ee", new Language()
            {
                Name = "Ewe",
                Code = "ee"
            });


            languages.Add("fo", new Language()
            {
                Name = "Faroese",
                Code = "fo"
            });


            languages.Add("fj", new Language()
            {
                Name = "Fijian",
                Code = "fj"
            });


            languages.Add("fi", new Language()
            {
                Name = "Finnish",
                Code = "fi"
            });


            languages.Add("fr", new Language()
            {
                Name = "French",
                Code = "fr"
            });


            languages.Add("ff", new Language()
            {
                Name = "Fulah",
                Code = "ff"
            });


            languages.Add("gl", new Language()
            {
                Name = "Galician",
                Code = "gl"
            });


            languages.Add("ka", new Language()
            {
                Name = "Georgian",
                Code = "ka"
            });


            languages.Add("de", new Language()
            {
                Name = "German",
                Code = "de"
            });


            languages.Add("el", new Language()
            {
                Name = "Greek",
                Code = "el"
            });


            languages.Add("gn", new Language()
            {
                Name = "Guarani",
                Code = "gn"
            });


            languages.Add("gu", new Language()
            {
                Name = "Gujarati",
                Code = "gu"
            });


            languages.Add("ht", new Language()
            {
                Name = "Haitian Creole",
                Code = "ht"
            });


            languages.Add("ha", new Language()
            {
                Name = "Hausa",
                Code = "ha"
            });


            languages.Add("he", new Language()
            {
                Name = "Hebrew",
                Code = "he"
            });


            languages.Add("hz", new Language()
            {
                Name = "Herero",
                Code = "hz"
            });


            languages.Add("hi", new Language()
            {
                Name = "Hindi",
                Code = "hi"
            });


            languages.Add("ho", new Language()
            {
                Name = "Hiri Motu",
                Code = "ho"
            });


            languages.Add("hu", new Language()
            {
                Name = "Hungarian",
                Code = "hu"
            });


            languages.Add("ia", new Language()
            {
                Name = "Interlingua",
                Code = "ia"
            });


            languages.Add("id", new Language()
            {
                Name = "Indonesian",
                Code = "id"
            });


            languages.Add("ie", new Language()
            {
                Name = "Interlingue",
                Code = "ie"
            });


            languages.Add("ga", new Language()
            {
                Name = "Irish",
                Code = "ga"
            });


            languages.Add("ig", new Language()
            {
                Name = "Igbo",
                Code = "ig"
            });


            languages.Add("ik", new Language()
            {
                Name = "Inupiaq",
                Code = "ik"
            });


            languages.Add("io", new Language()
            {
                Name = "Ido",
                Code = "io"
            });


            languages.Add("is", new Language()
            {
                Name = "Icelandic",
                Code = "is"
            });


            languages.Add("it", new Language()
            {
                Name = "Italian",
                Code = "it"
            });


            languages.Add("iu", new Language()
            {
                Name = "Inuktitut",
                Code = "iu"
            });


            languages.Add("ja", new Language()
            {
                Name = "Japanese",
                Code = "ja"
            });


            languages.Add("jv", new Language()
            {
                Name = "Javanese",
                Code = "jv"
            });


            languages.Add("kl", new Language()
            {
                Name = "Greenlandic",
                Code = "kl"
            });


            languages.Add("kn", new Language()
            {
                Name = "Kannada",
                Code = "kn"
            });


            languages.Add("kr", new Language()
            {
                Name = "Kanuri",
                Code = "kr"
            });


            languages.Add("ks", new Language()
            {
                Name = "Kashmiri",
                Code = "ks"
            });


            languages.Add("kk", new Language()
            {
                Name = "Kazakh",
                Code = "kk"
            });


            languages.Add("km", new Language()
            {
                Name = "Central Khmer",
                Code = "km"
            });


            languages.Add("ki", new Language()
            {
                Name = "Kikuyu",
                Code = "ki"
            });


            languages.Add("rw", new Language()
            {
                Name = "Kinyarwanda",
                Code = "rw"
            });


            languages.Add("ky", new Language()
            {
                Name = "Kirghiz",
                Code = "ky"
            });


            languages.Add("kv", new Language()
            {
                Name = "Komi",
                Code = "kv"
            });


            languages.Add("kg", new Language()
            {
                Name = "Kongo",
                Code = "kg"
            });


            languages.Add("ko", new Language()
            {
                Name = "Korean",
                Code = "ko"
            });


            languages.Add("ku", new Language()
            {
                Name = "Kurdish",
                Code = "ku"
            });


            languages.Add("kj", new Language()
            {
                Name = "Kuanyama",
                Code = "kj"
            });


            languages.Add("la", new Language()
            {
                Name = "Latin",
                Code = "la"
            });


            languages.Add("lb", new Language()
            {
                Name = "Luxembourgish",
                Code = "lb"
            });


            languages.Add("lg", new Language()
            {
                Name = "Ganda",
                Code = "lg"
            });


            // The Name string is stored exactly as written, including its spacing and parentheses.
            // Any comparison against Name must use the same characters.
            languages.Add("li", new Language()
            {
                Name = "Limburgan  (Limburger)",
                Code = "li"
            });


            languages.Add("ln", new Language()
            {
                Name = "Lingala",
                Code = "ln"
            });


            languages.Add("lo", new Language()
            {
                Name = "Lao",
                Code = "lo"
            });


            languages.Add("lt", new Language()
            {
                Name = "Lithuanian",
                Code = "lt"
            });


            languages.Add("lu", new Language()
            {
                Name = "Luba-Katanga",
                Code = "lu"
            });


            languages.Add("lv", new Language()
            {
                Name = "Latvian",
                Code = "lv"
            });


            languages.Add("mk", new Language()
            {
                Name = "Macedonian",
                Code = "mk"
            });


            languages.Add("mg", new Language()
            {
                Name = "Malagasy",
                Code = "mg"
            });


            languages.Add("ms", new Language()
            {
                Name = "Malay",
                Code = "ms"
            });


            languages.Add("ml", new Language()
            {
                Name = "Malayalam",
                Code = "ml"
            });


            languages.Add("mt", new Language()
            {
                Name = "Maltese",
                Code = "mt"
            });


            languages.Add("mi", new Language()
            {
                Name = "Maori",
                Code = "mi"
            });


            languages.Add("mr", new Language()
            {
                Name = "Marathi",
                Code = "mr"
            });


            languages.Add("mh", new Language()
            {
                Name = "Marshallese",
                Code = "mh"
            });


            languages.Add("mn", new Language()
            {
                Name = "Mongolian",
                Code = "mn"
            });


            languages.Add("na", new Language()
            {
                Name = "Nauru",
                Code = "na"
            });


            languages.Add("nv", new Language()
            {
                Name = "Navajo, Navaho",
                Code = "nv"
            });


            languages.Add("nd", new Language()
            {
                Name = "North Ndebele",
                Code = "nd"
            });


            languages.Add("ne", new Language()
            {
                Name = "Nepali",
                Code = "ne"
            });


            languages.Add("ng", new Language()
            {
                Name = "Ndonga",
                Code = "ng"
            });


            // This Name contains a non-ASCII letter. The source file's encoding must keep it
            // intact for the string to hold that character, as must the Name at the "vo" entry
            // further down.
            languages.Add("nb", new Language()
            {
                Name = "Norwegian Bokmål",
                Code = "nb"
            });


            languages.Add("nn", new Language()
            {
                Name = "Norwegian Nynorsk",
                Code = "nn"
            });


            // "no", "nb" and "nn" are three separate keys with their own objects. Looking up "no"
            // returns only this entry and never either of the other two.
            languages.Add("no", new Language()
            {
                Name = "Norwegian",
                Code = "no"
            });


            languages.Add("ii", new Language()
            {
                Name = "Sichuan Yi",
                Code = "ii"
            });


            languages.Add("nr", new Language()
            {
                Name = "South Ndebele",
                Code = "nr"
            });


            languages.Add("oc", new Language()
            {
                Name = "Occitan",
                Code = "oc"
            });


            languages.Add("oj", new Language()
            {
                Name = "Ojibwa",
                Code = "oj"
            });


            languages.Add("cu", new Language()
            {
                Name = "Church\u00A0Slavic",
                Code = "cu"
            });


            languages.Add("om", new Language()
            {
                Name = "Oromo",
                Code = "om"
            });


            languages.Add("or", new Language()
            {
                Name = "Oriya",
                Code = "or"
            });


            languages.Add("os", new Language()
            {
                Name = "Ossetian, Ossetic",
                Code = "os"
            });


            languages.Add("pa", new Language()
            {
                Name = "Punjabi, Panjabi",
                Code = "pa"
            });


            languages.Add("pi", new Language()
            {
                Name = "Pali",
                Code = "pi"
            });


            languages.Add("fa", new Language()
            {
                Name = "Persian",
                Code = "fa"
            });


            languages.Add("pl", new Language()
            {
                Name = "Polish",
                Code = "pl"
            });


            languages.Add("ps", new Language()
            {
                Name = "Pashto (Pushto)",
                Code = "ps"
            });


            languages.Add("pt", new Language()
            {
                Name = "Portuguese",
                Code = "pt"
            });


            languages.Add("qu", new Language()
            {
                Name = "Quechua",
                Code = "qu"
            });


            languages.Add("rm", new Language()
            {
                Name = "Romansh",
                Code = "rm"
            });


            languages.Add("rn", new Language()
            {
                Name = "Rundi",
                Code = "rn"
            });


            languages.Add("ro", new Language()
            {
                Name = "Romanian",
                Code = "ro"
            });


            languages.Add("ru", new Language()
            {
                Name = "Russian",
                Code = "ru"
            });


            languages.Add("sa", new Language()
            {
                Name = "Sanskrit",
                Code = "sa"
            });


            languages.Add("sc", new Language()
            {
                Name = "Sardinian",
                Code = "sc"
            });


            languages.Add("sd", new Language()
            {
                Name = "Sindhi",
                Code = "sd"
            });


            languages.Add("se", new Language()
            {
                Name = "Northern Sami",
                Code = "se"
            });


            languages.Add("sm", new Language()
            {
                Name = "Samoan",
                Code = "sm"
            });


            languages.Add("sg", new Language()
            {
                Name = "Sango",
                Code = "sg"
            });


            languages.Add("sr", new Language()
            {
                Name = "Serbian",
                Code = "sr"
            });


            // The "gd" and "gv" entries both start their Name with the same word but are distinct
            // keys. Code, not Name, identifies the entry.
            languages.Add("gd", new Language()
            {
                Name = "Gaelic, (Scottish)",
                Code = "gd"
            });


            languages.Add("gv", new Language()
            {
                Name = "Gaelic (Manx)",
                Code = "gv"
            });


            languages.Add("sn", new Language()
            {
                Name = "Shona",
                Code = "sn"
            });


            languages.Add("si", new Language()
            {
                Name = "Sinhalese",
                Code = "si"
            });


            languages.Add("sk", new Language()
            {
                Name = "Slovak",
                Code = "sk"
            });


            languages.Add("sl", new Language()
            {
                Name = "Slovenian",
                Code = "sl"
            });


            languages.Add("so", new Language()
            {
                Name = "Somali",
                Code = "so"
            });


            languages.Add("st", new Language()
            {
                Name = "Sesotho",
                Code = "st"
            });


            languages.Add("es", new Language()
            {
                Name = "Spanish",
                Code = "es"
            });


            languages.Add("su", new Language()
            {
                Name = "Sundanese",
                Code = "su"
            });


            languages.Add("sw", new Language()
            {
                Name = "Swahili",
                Code = "sw"
            });


            languages.Add("ss", new Language()
            {
                Name = "Swati",
                Code = "ss"
            });


            languages.Add("sv", new Language()
            {
                Name = "Swedish",
                Code = "sv"
            });


            languages.Add("ta", new Language()
            {
                Name = "Tamil",
                Code = "ta"
            });


            languages.Add("te", new Language()
            {
                Name = "Telugu",
                Code = "te"
            });


            languages.Add("tg", new Language()
            {
                Name = "Tajik",
                Code = "tg"
            });


            languages.Add("th", new Language()
            {
                Name = "Thai",
                Code = "th"
            });


            languages.Add("ti", new Language()
            {
                Name = "Tigrinya",
                Code = "ti"
            });


            languages.Add("bo", new Language()
            {
                Name = "Tibetan",
                Code = "bo"
            });


            languages.Add("tk", new Language()
            {
                Name = "Turkmen",
                Code = "tk"
            });


            languages.Add("tl", new Language()
            {
                Name = "Tagalog",
                Code = "tl"
            });


            languages.Add("tn", new Language()
            {
                Name = "Tswana",
                Code = "tn"
            });


            languages.Add("to", new Language()
            {
                Name = "Tonga",
                Code = "to"
            });


            languages.Add("tr", new Language()
            {
                Name = "Turkish",
                Code = "tr"
            });


            languages.Add("ts", new Language()
            {
                Name = "Tsonga",
                Code = "ts"
            });


            languages.Add("tt", new Language()
            {
                Name = "Tatar",
                Code = "tt"
            });


            languages.Add("tw", new Language()
            {
                Name = "Twi",
                Code = "tw"
            });


            languages.Add("ty", new Language()
            {
                Name = "Tahitian",
                Code = "ty"
            });


            languages.Add("ug", new Language()
            {
                Name = "Uighur",
                Code = "ug"
            });


            languages.Add("uk", new Language()
            {
                Name = "Ukrainian",
                Code = "uk"
            });


            languages.Add("ur", new Language()
            {
                Name = "Urdu",
                Code = "ur"
            });


            languages.Add("uz", new Language()
            {
                Name = "Uzbek",
                Code = "uz"
            });


            languages.Add("ve", new Language()
            {
                Name = "Venda",
                Code = "ve"
            });


            languages.Add("vi", new Language()
            {
                Name = "Vietnamese",
                Code = "vi"
            });


            languages.Add("vo", new Language()
            {
                Name = "Volapük",
                Code = "vo"
            });


            languages.Add("wa", new Language()
            {
                Name = "Walloon",
                Code = "wa"
            });


            languages.Add("cy", new Language()
            {
                Name = "Welsh",
                Code = "cy"
            });


            languages.Add("wo", new Language()
            {
                Name = "Wolof",
                Code = "wo"
            });


            languages.Add("fy", new Language()
            {
                Name = "Western Frisian",
                Code = "fy"
            });


            languages.Add("xh", new Language()
            {
                Name = "Xhosa",
                Code = "xh"
            });


            languages.Add("yi", new Language()
            {
                Name = "Yiddish",
                Code = "yi"
            });


            languages.Add("yo", new Language()
            {
                Name = "Yoruba",
                Code = "yo"
            });


            languages.Add("za", new Language()
            {
                Name = "Zhuang, Chuang",
                Code = "za"
            });


            // The only keys with a hyphen are "zh-hans" and "zh-hant". They match only when the
            // caller passes the full code, in any letter case; "zh-Hans" is lowercased by Get and
            // found here.
            languages.Add("zh-hans", new Language()
            {
                Name = "Chinese (Simplified)",
                Code = "zh-hans"
            });


            // The same pattern as the key above. Inputs such as "zh-tw" or "zh-hant-tw" are not
            // keys and return null.
            languages.Add("zh-hant", new Language()
            {
                Name = "Chinese (Traditional)",
                Code = "zh-hant"
            });


            languages.Add("zu", new Language()
            {
                Name = "Zulu",
                Code = "zu"
            });

            // Publishes the finished table. This runs inside the static constructor, so it
            // completes before any other code can read _languages through Get.
            _languages = languages;
        }


        #endregion



    }
}
