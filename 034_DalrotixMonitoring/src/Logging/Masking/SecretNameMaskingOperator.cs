namespace Dalrotix.Monitoring.Logging.Masking;

internal static partial class SecretNameMaskingOperator
{
    // Case-insensitive fragment match against the normalized (lower-cased, separator-free)
    // property name. Intentionally conservative: no bare "key" fragment (would shadow
    // minecraftKeyId, keyboard, partitionKey). Some names look sensitive but are identifiers
    // or configuration, not secrets — excluded by exact (case-insensitive) match.
    private static readonly string[] SecretNameFragments =
    [
        "password", "passwd", "pwd", "secret", "apikey", "accesskey", "privatekey",
        "credential", "connectionstring", "authorization", "token", "bearer", "cookie",
        "session", "signature", "jwt", "otp", "nonce", "refresh", "clientsecret", "headervalue",
    ];

    /// <summary>
    /// The lookup ignores case, but entries must still match the whole name exactly. A name that
    /// only contains one of them is not excluded.
    /// </summary>
    private static readonly HashSet<string> NotSecretNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Request/trace/operation correlation ids — not credentials.
        "ChromeSessionId", "desktop.session.id", "TokenFamilyId",
        // Auth configuration, not values.
        "TokenEndpointAuthMethod",
        // Anti-bot cookie names, not cookie values.
        "WafCookieNames",
    };

    public const string RedactedValue = "***";

    public static bool IsSecretName(string name)
    {
        // The exclusion list is checked against the raw name before normalization, so exact
        // spellings such as "desktop.session.id" are matched as written.
        if (string.IsNullOrEmpty(name) || NotSecretNames.Contains(name))
        {
            return false;
        }

        var normalized = Normalize(name);

        foreach (var fragment in SecretNameFragments)
        {
            // Fragments are lower-case and matched ordinally against the normalized name. Any
            // substring hit counts, so "userPasswordHash" is treated as secret.
            if (normalized.Contains(fragment, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
