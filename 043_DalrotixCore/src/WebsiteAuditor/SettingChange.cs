namespace Dalrotix.Core.WebsiteAuditor;

/// <summary>
/// Represents a single setting change with the property name, old value, new value, and change type.
/// </summary>
public sealed record SettingChange(
    string PropertyName,
    object? OldValue,
    object? NewValue,
    SettingChangeType ChangeType)
{
    /// <summary>
    /// Returns a human-readable string representation of this setting change.
    /// </summary>
    public string ToHumanReadableString()
    {
        // Same is never produced by the detection code shown, but it is still given a line of
        // text.
        return ChangeType switch
        {
            SettingChangeType.Changed => $"{PropertyName}: Changed from '{FormatValue(OldValue)}' to '{FormatValue(NewValue)}'",
            SettingChangeType.Added => $"{PropertyName}: Added with value '{FormatValue(NewValue)}'",
            SettingChangeType.Removed => $"{PropertyName}: Removed (was '{FormatValue(OldValue)}')",
            SettingChangeType.Same => $"{PropertyName}: No change",
            _ => $"{PropertyName}: Unknown change type"
        };
    }

    /// <summary>
    /// Formats a value for human-readable display.
    /// </summary>
    private static string? FormatValue(object? value)
    {
        if (value == null)
        {
            return "null";
        }

        // A string is matched before IEnumerable, so it prints as text and an empty one prints as
        // "(empty)".
        return value switch
        {
            string s => string.IsNullOrEmpty(s) ? "(empty)" : s,
            bool b => b ? "true" : "false",
            System.Collections.IEnumerable enumerable when value is not string =>
                $"[{enumerable.Cast<object>().ToList().Count} item(s)]",
            _ => value.ToString() ?? "(null)"
        };
    }
}
