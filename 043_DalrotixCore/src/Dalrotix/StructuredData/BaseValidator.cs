/*
 * Checks whether a string fits a named primitive type from a structured-data vocabulary, and
 * reports an ErrorType for the types that have one. IsValidPrimitiveValue switches on the
 * primitive name and sends each value to a parse method, one of three shared compiled patterns, or
 * the recursive ISO 8601 date check. The date check tries a fixed list of exact formats, then
 * strips a trailing offset or fraction and retries. A HashSet of strings that have already failed
 * is shared across one call's recursion. IsIsbn uses a separate pattern that IsValidPrimitiveValue
 * never calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Dalrotix.Common.Extensions;

namespace Dalrotix.StructuredData
{
    /// <summary>
    /// Abstract with a protected constructor, so it is used only through subclasses; it holds no
    /// instance state, and its patterns are static and shared by all of them.
    /// </summary>
    internal abstract class BaseValidator
    {
        protected BaseValidator() { }

        /// <summary>
        /// Allows an optional "ISBN", "ISBN-10" or "ISBN-13" prefix with an optional colon and a
        /// space. The lookahead then allows four shapes: ten digits or X, 13 characters with three
        /// separators, 13 plain digits starting 978 or 979, or 17 characters with four separators.
        /// </summary>
        private static readonly Regex _isbnPattern = new Regex(
            @"^(?:ISBN(?:-1[03])?:?\ )?(?=[0-9X]{10}$|(?=(?:[0-9]+[-\ ]){3})[-\ 0-9X]{13}$|97[89][0-9]{10}$|(?=(?:[0-9]+[-\ ]){4})[-\ 0-9]{17}$)(?:97[89][-\ ]?)?[0-9]{1,5}[-\ ]?[0-9]+[-\ ]?[0-9]+[-\ ]?[0-9X]$",
            RegexOptions.Compiled);

        /// <summary>
        /// A P, which must not end the text, followed by optional year, month, week and day parts,
        /// then an optional T section with hours, minutes and seconds. Each number may have a
        /// decimal fraction.
        /// </summary>
        private static readonly Regex _durationPattern = new Regex(
            @"P(?!$)(\d+(?:\.\d+)?Y)?(\d+(?:\.\d+)?M)?(\d+(?:\.\d+)?W)?(\d+(?:\.\d+)?D)?(T(?=\d)(\d+(?:\.\d+)?H)?(\d+(?:\.\d+)?M)?(\d+(?:\.\d+)?S)?)?",
            RegexOptions.Compiled);

        /// <summary>
        /// Digits and dots, then exactly one character of any kind (the class holds \S, \s and a
        /// literal bar), then word characters. For example "12 kg" splits as "12", " ", "kg", and
        /// "2.5" as "2.", "5", "". A bare "7" fails, because it leaves no digit for that required
        /// character.
        /// </summary>
        private static readonly Regex _quantityPattern = new Regex(@"^[\d.]+[\S|\s]\w*$", RegexOptions.Compiled);

        internal bool IsValidPrimitiveValue(string propertyValue, string primitive, out ErrorType? errorType)
        {
            // Stays null on every success and also for cases that fail without a specific error,
            // such as an empty XPathType or Time or an unknown primitive name.
            errorType = null;

            switch (primitive)
            {
                case "Boolean":
                    // YES and NO pass in any letter case before bool.TryParse, which accepts only
                    // true or false, ignoring case and surrounding white space.
                    if (propertyValue.ToUpper() == "YES" || propertyValue.ToUpper() == "NO")
                        return true;

                    var isBool = bool.TryParse(propertyValue, out bool temp);
                    if (!isBool)
                    {
                        errorType = ErrorType.InvalidBooleanValue;
                        return false;
                    }

                    return true;

                case "Date":
                case "DateTime":
                    var valid = DateStringIsValidToIso8601(propertyValue);
                    if (!valid)
                        errorType = ErrorType.InvalidDateTimeValue;

                    return valid;

                case "Number":
                    // decimal, int and float TryParse here use the current culture, so the decimal
                    // separator depends on the thread's culture.
                    var isDec = decimal.TryParse(propertyValue, out decimal tempDecimal);
                    if (!isDec)
                        errorType = ErrorType.InvalidNumberValue;

                    return isDec;

                case "Integer":
                    var isInt = int.TryParse(propertyValue, out int tempInt);
                    if (!isInt)
                        errorType = ErrorType.InvalidIntegerValue;

                    return isInt;

                case "Float":
                    var isFloat = float.TryParse(propertyValue, out float tempFloat);
                    if (!isFloat)
                        errorType = ErrorType.InvalidFloatValue;

                    return isFloat;

                case "Text":
                    return true;

                case "XPathType":
                    return !propertyValue.IsNullOrEmpty();

                case "CssSelectorType":
                    return !propertyValue.IsNullOrEmpty();

                case "Time":
                    return !propertyValue.IsNullOrEmpty();

                case "URL":
                    // RelativeOrAbsolute lets relative references pass as well as absolute URLs.
                    var isAbs = Uri.TryCreate(propertyValue, UriKind.RelativeOrAbsolute, out Uri tempUri);
                    if (!isAbs)
                    {
                        errorType = ErrorType.InvalidUrlValue;
                        return false;
                    }

                    return true;

                case "Quantity":
                    // Tried in order: the pattern, then int, then decimal. "7" fails the pattern
                    // but passes int.TryParse, so Quantity accepts it.
                    if (_quantityPattern.IsMatch(propertyValue))
                        return true;

                    var isInt2 = int.TryParse(propertyValue, out int tempInt2);
                    if (isInt2)
                        return true;

                    var isDec2 = decimal.TryParse(propertyValue, out decimal tempDecimal2);
                    if (isDec2)
                        return true;

                    errorType = ErrorType.InvalidQuantityValue;
                    return false;

                // Mass, Energy and Distance use only the pattern, so a bare "7" that Quantity
                // accepts is rejected here.
                case "Mass":
                    if (_quantityPattern.IsMatch(propertyValue))
                        return true;

                    errorType = ErrorType.InvalidMassValue;
                    return false;

                case "Energy":
                    if (_quantityPattern.IsMatch(propertyValue))
                        return true;

                    errorType = ErrorType.InvalidEnergyValue;
                    return false;

                case "Distance":
                    if (_quantityPattern.IsMatch(propertyValue))
                        return true;

                    errorType = ErrorType.InvalidDistanceValue;
                    return false;

                case "Duration":
                    if (_durationPattern.IsMatch(propertyValue))
                        return true;

                    errorType = ErrorType.InvalidDurationValue;
                    return false;

                case "QualitativeValue":
                    return true;

                case "QuantitativeValue":
                    return true;

                case "DataType":
                    return true;

                // An unrecognised primitive name fails with errorType left null.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Starts each top-level check with an empty failure set, so results are never carried over
        /// between calls.
        /// </summary>
        internal bool DateStringIsValidToIso8601(string dateString)
        {
            return DateStringIsValidToIso8601(dateString, new HashSet<string>());
        }

        private bool DateStringIsValidToIso8601(string dateString, HashSet<string> failed)
        {
            // The failure set stops the retries below from parsing the same string twice.
            if (dateString.IsNullOrEmpty() || failed.Contains(dateString))
                return false;

            var isPerfect = 
                // no time
                DateTime.TryParseExact(dateString, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ||
                DateTime.TryParseExact(dateString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||

                // 'T' separator
                DateTime.TryParseExact(dateString, "yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyy-MM-ddTHH:mmZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMddTHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMddTHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMddTHHmmZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||

                // space separator
                DateTime.TryParseExact(dateString, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyy-MM-dd HH:mmZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyy-MM-dd HH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMdd HHmmssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMdd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMdd HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ||
                DateTime.TryParseExact(dateString, "yyyyMMdd HHmmZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out result);

            // Trace for "2020-01-01T10:00:00.123Z": it has no '+', so the last '-' cuts it to
            // "2020-01". That recurses down to "2020", fails, and both strings are recorded.
            // Cutting at the '.' then gives "2020-01-01T10:00:00", which matches
            // yyyy-MM-ddTHH:mm:ss.
            if (!isPerfect)
            {
                // Remove timezone offset and try again
                var offsetPos = dateString.LastIndexOf('+');
                // With no '+', the last '-' is used, which may be a date separator and not an
                // offset sign.
                if (offsetPos < 0)
                    offsetPos = dateString.LastIndexOf('-');

                 // Index 0 is excluded, so a leading sign alone never produces an empty retry
                 // string.
                 if (offsetPos > 0 && offsetPos < dateString.Length)
                {
                    var alt = dateString.Substring(0, offsetPos);
                    
                    if (DateStringIsValidToIso8601(alt, failed))
                        return true;
                }
                
                // Try removing milliseconds
                var millisecondPos = dateString.LastIndexOf('.');
                // Cuts everything from the last '.' onward, including any zone suffix after the
                // fraction.
                if (millisecondPos > 0 && millisecondPos < dateString.Length)
                {
                    var alt = dateString.Substring(0, millisecondPos);
                    if (DateStringIsValidToIso8601(alt, failed))
                        return true;
                }

                // Recorded only after both retries fail, so sibling branches of the same top-level
                // call skip this string.
                failed.Add(dateString);
                return false;
            }

            return isPerfect;
        }

        /// <summary>
        /// Matches the text's shape only; nothing here computes a check digit.
        /// </summary>
        public bool IsIsbn(string value)
        {
            return _isbnPattern.IsMatch(value);
        }
    }
}
