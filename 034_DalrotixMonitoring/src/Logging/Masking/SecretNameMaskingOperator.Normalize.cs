namespace Dalrotix.Monitoring.Logging.Masking;

internal static partial class SecretNameMaskingOperator
{
    /// <summary>
    /// Lower-cases the name and drops every separator (anything not a letter or digit), so
    /// "Api_Key", "api-key" and "ApiKey" all read "apikey".
    /// </summary>
    private static string Normalize(string name)
    {
        var normalized = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (char.IsLetterOrDigit(c))
            {
                normalized.Append(char.ToLowerInvariant(c));
            }
        }

        return normalized.ToString();
    }
}
