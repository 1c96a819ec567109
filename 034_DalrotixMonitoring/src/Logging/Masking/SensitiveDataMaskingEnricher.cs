using System.Collections.Frozen;
using Serilog.Core;
using Serilog.Events;

namespace Dalrotix.Monitoring.Logging.Masking;

/// <summary>
///     Masks sensitive data (emails, credit cards) in Serilog log event properties. It is added to
///     the configuration as an enricher.
///     Email-named properties (see <see cref="EmailPropertyNames"/>) keep their emails intact so
///     human-facing alert senders still deliver per-address.
/// </summary>
internal sealed class SensitiveDataMaskingEnricher : ILogEventEnricher
{
    /// <summary>Case-insensitive O(1) lookup for email property names.</summary>
    internal static readonly FrozenSet<string> EmailPropertyNames =
        new[] { "Email", "ToEmail", "EmailAddress", "ToEmailAddress", "UserEmail", "Username", "Recipient", "TeamEmails" }
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // The keys are copied to an array because properties are replaced inside the loop.
        foreach (var propertyName in logEvent.Properties.Keys.ToArray())
        {
            var original = logEvent.Properties[propertyName];
            var redacted = RedactSecretNamedValue(propertyName, original);

            // A secret-named redaction wins over value masking. The property is rewritten only
            // when one of them produced a new value instance.
            if (ReferenceEquals(original, redacted
                                          ?? MaskValue(original, IsEmailName(propertyName))))
            {
                continue;
            }

            // MaskValue runs a second time here because its first result is not kept.
            logEvent.AddOrUpdateProperty(new LogEventProperty(propertyName,
                redacted ?? MaskValue(original, IsEmailName(propertyName))));
        }
    }

    /// <summary>
    ///     Property-name-based secret redaction runs before value-pattern masking. A secret-named
    ///     non-empty string or any non-scalar value (sequence, dictionary, structure) is replaced
    ///     whole; other scalars fall through to value-pattern masking.
    /// </summary>
    private static LogEventPropertyValue? RedactSecretNamedValue(string name,
        LogEventPropertyValue value)
    {
        if (!SecretNameMaskingOperator.IsSecretName(name))
        {
            return null;
        }

        // A secret-named empty string or non-string scalar returns null and goes on to pattern
        // masking. Any sequence, dictionary or structure is replaced whole with "***".
        return value is ScalarValue scalar
            ? scalar.Value is string { Length: > 0 }
                ? new ScalarValue(SecretNameMaskingOperator.RedactedValue)
                : null
            : new ScalarValue(SecretNameMaskingOperator.RedactedValue);
    }

    /// <summary>
    /// Email names keep their addresses, but the other maskers still run on them.
    /// </summary>
    private static bool IsEmailName(string name) => name != null && EmailPropertyNames.Contains(name);

    /// <summary>
    ///     Recursively masks any string content found in log event property values. Handles
    ///     scalar strings, sequences (arrays, lists), dictionaries, and structure values.
    ///     When <paramref name="keepEmails"/> is true, email masking is skipped for this value
    ///     (used for well-known email-specific property names).
    /// </summary>
    private static LogEventPropertyValue MaskValue(LogEventPropertyValue value, bool keepEmails) =>
        value switch
        {
            ScalarValue { Value: string s } => MaskScalarString(s, value, keepEmails),
            SequenceValue seq => MaskSequence(seq, keepEmails),
            DictionaryValue dict => MaskDictionary(dict, keepEmails),
            StructureValue str => MaskStructure(str, keepEmails),
            _ => value
        };

    private static LogEventPropertyValue MaskScalarString(string s,
        LogEventPropertyValue original, bool keepEmails)
    {
        var masked = ApplyAllMaskers(s, keepEmails);

        // ReferenceEquals is brittle: any prior pipeline stage that creates a new string instance
        // (e.g. Sentry's SentryMaskingEnricher) causes a spurious property replacement even when
        // masking produces the same output as the Serilog stage.
        return !string.Equals(s, masked, StringComparison.Ordinal)
            ? new ScalarValue(masked)
            : original;
    }

    private static string ApplyAllMaskers(string input, bool keepEmails)
    {
        // Emails are masked first unless kept, then auth tokens, then user-profile paths, then
        // card numbers.
        return CreditCardMaskingOperator.Mask(
            FreeTextMaskingOperator.MaskUserProfiles(
                AuthTokenMaskingOperator.Mask(
                    keepEmails ? input : EmailMaskingOperator.Mask(input))));
    }

    private static LogEventPropertyValue MaskSequence(SequenceValue seq, bool keepEmails)
    {
        var changed = false;
        var elements = new LogEventPropertyValue[seq.Elements.Count];

        for (var i = 0; i < seq.Elements.Count; i++)
        {
            var original = seq.Elements[i];
            elements[i] = MaskValue(original, keepEmails);
            // Unchanged children keep their instances, so an untouched sequence returns the
            // original object.
            if (!ReferenceEquals(original, elements[i])) changed = true;
        }

        return changed ? new SequenceValue(elements) : seq;
    }

    private static LogEventPropertyValue MaskDictionary(DictionaryValue dict, bool keepEmails)
    {
        var changed = false;
        var entries = new List<KeyValuePair<ScalarValue, LogEventPropertyValue>>(dict.Elements.Count);

        foreach (var kvp in dict.Elements)
        {
            // A key that is not a string gives null, which IsSecretName and IsEmailName both treat
            // as not matching.
            var keyStr = kvp.Key.Value as string;
            // Keys are always email-masked, even under an email-named parent.
            var maskedKey = MaskValue(kvp.Key, keepEmails: false);
            var maskedValue = RedactSecretNamedValue(keyStr, kvp.Value)
                              ?? MaskValue(kvp.Value, keepEmails || IsEmailName(keyStr));

            if (!ReferenceEquals(kvp.Key, maskedKey) || !ReferenceEquals(kvp.Value, maskedValue))
                changed = true;

            // A masked key that is not a ScalarValue falls back to the original key.
            entries.Add(new KeyValuePair<ScalarValue, LogEventPropertyValue>(
                maskedKey as ScalarValue ?? kvp.Key, maskedValue));
        }

        return changed ? new DictionaryValue(entries) : dict;
    }

    private static LogEventPropertyValue MaskStructure(StructureValue str, bool keepEmails)
    {
        var changed = false;
        var properties = new LogEventProperty[str.Properties.Count];

        for (var i = 0; i < str.Properties.Count; i++)
        {
            var prop = str.Properties[i];
            // A nested property name can trigger secret redaction, or the keeping of emails, for
            // its own value.
            var maskedValue = RedactSecretNamedValue(prop.Name, prop.Value)
                              ?? MaskValue(prop.Value, keepEmails || IsEmailName(prop.Name));

            properties[i] = ReferenceEquals(prop.Value, maskedValue)
                ? prop
                : new LogEventProperty(prop.Name, maskedValue);

            if (!ReferenceEquals(prop.Value, maskedValue)) changed = true;
        }

        // The type tag is kept so the structure renders the same as before.
        return changed ? new StructureValue(properties, str.TypeTag) : str;
    }
}
