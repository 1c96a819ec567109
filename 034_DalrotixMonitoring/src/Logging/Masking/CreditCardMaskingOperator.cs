using System.Text.RegularExpressions;

namespace Dalrotix.Monitoring.Logging.Masking;

/// Detects Primary Account Number (PAN) candidates and masks them as <c>****-****-****-NNNN</c>
/// (last four digits preserved) when — and only when — they pass the Luhn checksum.
internal static partial class CreditCardMaskingOperator
{
    /// Candidate PAN: a word-bounded run of digits, spaces and hyphens that starts and ends with a digit.
    /// The digit count (13–19) and the Luhn checksum are validated after matching.
    [GeneratedRegex(@"\b(\d[\d\s\-]{11,22}\d)\b")]
    internal static partial Regex CandidatePanPattern();

    public static string Mask(string input)
    {
        if (input.Length == 0)
        {
            return input;
        }

        // A match spans 13 to 24 characters, so up to five separators fit around 19 digits.
        // Example: "4111 1111 1111 1111" is 19 characters holding 16 digits.
        return CandidatePanPattern().Replace(input, m =>
        {
            var value = m.Value;
            // A match may also take in neighbouring short numbers, so every sub-run that starts and
            // ends on a whole digit group is tried, longest first for each start.
            for (var start = 0; start < value.Length; start++)
            {
                if (!char.IsDigit(value[start]) || (start > 0 && char.IsDigit(value[start - 1])))
                {
                    continue;
                }
                for (var end = value.Length; end > start; end--)
                {
                    if (!char.IsDigit(value[end - 1]) || (end < value.Length && char.IsDigit(value[end])))
                    {
                        continue;
                    }
                    var digits = ExtractDigits(value.Substring(start, end - start));
                    // Runs with the wrong digit count or a failed checksum are returned unchanged, so
                    // ordinary long numbers stay readable.
                    if (digits.Length < 13 || digits.Length > 19 || !PassesLuhn(digits))
                    {
                        continue;
                    }

                    // Example: 4111-1111-1111-1111 becomes ****-****-****-1111. The mask always shows four
                    // groups, whatever the original length.
                    return $"{value.Substring(0, start)}****-****-****-{digits.AsSpan(digits.Length - 4)}{value.Substring(end)}";
                }
            }
            return value;
        });
    }

    private static string ExtractDigits(string value)
    {
        var buffer = new char[value.Length];
        var count = 0;
        foreach (var c in value)
        {
            if (char.IsDigit(c))
            {
                buffer[count++] = c;
            }
        }
        return new string(buffer, 0, count);
    }

    /// The Luhn (modulus-10) checksum used by payment card numbers.
    private static bool PassesLuhn(string digits)
    {
        var sum = 0;
        var shouldDouble = false;
        // From the right, every second digit is doubled, and 9 is subtracted when the result
        // exceeds 9. Example: 79927398713 sums to 70, so it passes.
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var digit = digits[i] - '0';
            if (shouldDouble)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }
            sum += digit;
            shouldDouble = !shouldDouble;
        }
        return sum % 10 == 0;
    }
}
