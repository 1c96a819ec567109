/*
 * Checks whether a string property value fits a named primitive type, returning a flag and, on
 * most failures, an ErrorType. IsValidPrimitiveValue switches on the primitive name. Booleans and
 * numbers go through TryParse, measures and durations through precompiled regexes, and
 * Date/DateTime through DateStringIsValidToIso8601. That method rewrites any fractional seconds so
 * the exact-format parse accepts them, then tries the ISO 8601 format list built once at type
 * initialisation. IsIsbn stands apart and only matches the ISBN regex.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalrotix.Analysers.StructuredData.Validation;

public abstract class BaseValidator
{
    /// <summary>
    /// Accepts an optional "ISBN", "ISBN-10" or "ISBN-13" prefix, then 10 characters of digits or
    /// X, 13 characters with three separators, 13 digits starting 978 or 979, or 17 characters with
    /// four separators. Only the shape is checked here, not the check digit.
    /// </summary>
    private static readonly Regex _isbnPattern = new Regex(@"^(?:ISBN(?:-1[03])?:?\ )?(?=[0-9X]{10}$|(?=(?:[0-9]+[-\ ]){3})[-\ 0-9X]{13}$|97[89][0-9]{10}$|(?=(?:[0-9]+[-\ ]){4})[-\ 0-9]{17}$)(?:97[89][-\ ]?)?[0-9]{1,5}[-\ ]?[0-9]+[-\ ]?[0-9]+[-\ ]?[0-9X]$", RegexOptions.Compiled);
    /// <summary>
    /// ISO 8601 duration. The (?!$) rejects a bare "P", and T must be followed by a digit, so
    /// "P1DT" fails while "PT1H30M" and "P1,5D" pass.
    /// </summary>
    private static readonly Regex _durationPattern = new Regex(@"^P(?!$)([0-9]+(?:[.,][0-9]+)?Y)?([0-9]+(?:[.,][0-9]+)?M)?([0-9]+(?:[.,][0-9]+)?W)?([0-9]+(?:[.,][0-9]+)?D)?(T(?=[0-9])([0-9]+(?:[.,][0-9]+)?H)?([0-9]+(?:[.,][0-9]+)?M)?([0-9]+(?:[.,][0-9]+)?S)?)?$", RegexOptions.Compiled);
    /// <summary>
    /// Needs a leading run of digits or dots and then at least one more character, so "5 kg" and
    /// "5kg" match but a lone "5" does not.
    /// </summary>
    private static readonly Regex _quantityPattern = new Regex(@"^[\d.]+[\S|\s]\w*$", RegexOptions.Compiled);

    private static readonly string[] _iso8601Formats = BuildIso8601Formats();
    /// <summary>
    /// Finds the first '.' or ',' that follows a T and time digits, capturing the fraction digits.
    /// Date-only strings never match.
    /// </summary>
    private static readonly Regex _timeFractionPattern = new Regex("(?<=T[0-9:]+)[.,]([0-9]*)", RegexOptions.Compiled);

    private static string[] BuildIso8601Formats()
    {
        // Yields 28 formats: the 4 date-only pieces, plus 2 full dates × 3 times × 4 zone forms.
        // Extended dates pair only with colon times and basic dates only with compact times, e.g.
        // "yyyy-MM-dd'T'HH:mm:sszzz" or "yyyyMMdd'T'HHmmss'Z'".
        var datePieces = new[] { "yyyy", "yyyy-MM", "yyyy-MM-dd", "yyyyMMdd" };
        var timePieces = new[] { "HH:mm", "HH:mm:ss", "HH:mm:ss.FFFFFFF" };
        var compactTimePieces = new[] { "HHmm", "HHmmss", "HHmmss.FFFFFFF" };
        var zonePieces = new[] { "", "'Z'", "zzz", "zz" };

        var formats = new List<string>(datePieces);

        foreach (var datePiece in datePieces[2..])
        {
            var timePiecesForConstruction = datePiece.Contains('-')
                ? timePieces
                : compactTimePieces;

            foreach (var timePiece in timePiecesForConstruction)
            {
                foreach (var zonePiece in zonePieces)
                {
                    formats.Add($"{datePiece}'T'{timePiece}{zonePiece}");
                }
            }
        }

        return formats.ToArray();
    }

    internal static bool IsValidPrimitiveValue(string propertyValue, string primitive, out ErrorType? errorType)
    {
        errorType = null;

        bool praseNumber;
        int parseInt;
        decimal parseDecimal;

        switch (primitive)
        {
            case "Boolean":
                // Accepts "yes"/"no" in any case before bool.TryParse, which itself takes
                // "true"/"false" case-insensitively.
                if (propertyValue.Equals("yes", StringComparison.OrdinalIgnoreCase) || propertyValue.Equals("no", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (bool.TryParse(propertyValue, out var parseBool))
                {
                    return true;
                }

                errorType = ErrorType.InvalidBooleanValue;
                return false;

            case "Date":
            case "DateTime":
                var isCompliant = DateStringIsValidToIso8601(propertyValue);
                if (!isCompliant)
                {
                    errorType = ErrorType.InvalidDateTimeValue;
                }
                
                return isCompliant;

            case "Float":
                // No provider is passed, so float parsing follows the current culture, unlike the
                // invariant-culture Number case below.
                var parseFloat = float.TryParse(propertyValue, out var f);
                if (!parseFloat)
                {
                    errorType = ErrorType.InvalidFloatValue;
                }
                return parseFloat;

            case "Integer":
                // Values outside the Int32 range, such as "3000000000", fail here.
                praseNumber = int.TryParse(propertyValue, out parseInt);
                if (!praseNumber)
                {
                    errorType = ErrorType.InvalidIntegerValue;
                }
                return praseNumber;

            case "Number":
                // NumberStyles.Number with the invariant culture allows thousands separators and a
                // sign, so "1,234.5" passes.
                praseNumber = decimal.TryParse(propertyValue, NumberStyles.Number, CultureInfo.InvariantCulture, out parseDecimal);
                if (!praseNumber)
                {
                    errorType = ErrorType.InvalidNumberValue;
                }
                return praseNumber;

            case "Text":
                // anything goes here, as it can just be any text string.
                return true;

            case "Time":
            case "XPathType":
            case "CssSelectorType":
                // Only non-emptiness is required, and a failure leaves errorType null.
                return !string.IsNullOrEmpty(propertyValue);

            case "URL":
                // RelativeOrAbsolute accepts most strings; "abc" parses as a relative URI.
                if (!Uri.TryCreate(propertyValue, UriKind.RelativeOrAbsolute, out var uri))
                {
                    errorType = ErrorType.InvalidUrlValue;
                    return false;
                }

                return true;

            case "Mass":
                if (_quantityPattern.IsMatch(propertyValue))
                {
                    return true;
                }

                errorType = ErrorType.InvalidMassValue;
                return false;

            case "Quantity":
                if (_quantityPattern.IsMatch(propertyValue))
                {
                    return true;
                }

                // Picks up plain numbers the regex misses, e.g. "5" (too short) or "-3" (leading
                // sign).
                if (int.TryParse(propertyValue, out parseInt))
                {
                    return true;
                }

                if (decimal.TryParse(propertyValue, out parseDecimal))
                {
                    return true;
                }

                errorType = ErrorType.InvalidQuantityValue;
                return false;

            case "Energy":
                if (_quantityPattern.IsMatch(propertyValue))
                {
                    return true;
                }

                errorType = ErrorType.InvalidEnergyValue;
                return false;

            case "Distance":
                if (_quantityPattern.IsMatch(propertyValue))
                {
                    return true;
                }

                errorType = ErrorType.InvalidDistanceValue;
                return false;
            
            case "Duration":
                if (_durationPattern.IsMatch(propertyValue))
                {
                    return true;
                }

                errorType = ErrorType.InvalidDurationValue;
                return false;

            // Do not validate enumerations or SQ/QVs.
            case "Enumeration":
                break;

            case "QualitativeValue":
                return true;

            case "QuantitativeValue":
                return true;

            case "DataType":
                return true;

            default:
                // nothing to do here, just ignore
                break;
        }
        // Enumeration and any unrecognised primitive name end here, returning false with errorType
        // still null.
        return false;
    }

    /// <summary>
    /// Compares whether date strings complying with the ISO8601 datetime standard are also valid datetimes.
    /// </summary>
    internal static bool DateStringIsValidToIso8601(string dateString)
    {
        // Trimming before matching lets surrounding whitespace pass.
        if (string.IsNullOrEmpty(dateString))
            return false;

        var toParse = dateString.Trim();

        // The fraction rewrite turns ',' into '.' and keeps at most 7 digits to fit FFFFFFF. For
        // example, "2020-01-01T10:00:00,123456789Z" becomes "2020-01-01T10:00:00.1234567Z".
        var match = _timeFractionPattern.Match(toParse);

        if (match.Success)
        {
            var fractionPortion = match.Groups[1].ValueSpan;

            if (fractionPortion.IsEmpty)
                return false; // prohibit strings that just end with a decimal point

            toParse = string.Concat(
                toParse.AsSpan(0, match.Index),
                ".".AsSpan(),
                fractionPortion[..Math.Min(fractionPortion.Length, 7)],
                toParse.AsSpan(match.Index + match.Length));
        }

        // Without an offset, AssumeUniversal treats the time as UTC. Only success matters, so
        // "2020-02-30" fails on its day value even though the shape fits.
        return DateTimeOffset.TryParseExact(
            toParse,
            _iso8601Formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var _);
    }

    /// <summary>
    /// Checks whether a string looks like it is an ISBN.
    /// </summary>
    public static bool IsIsbn(string value)
    {
        return _isbnPattern.IsMatch(value);
    }
}
