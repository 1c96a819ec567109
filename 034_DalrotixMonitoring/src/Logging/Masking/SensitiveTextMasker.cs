namespace Dalrotix.Monitoring.Logging.Masking;

/// <summary>
///     Free-text scrubbing steps shared by the HTTP-forward pipeline (SystemLog) and the Sentry
///     configure-callback pipeline. Each caller owns the surrounding ordering logic.
/// </summary>
internal static class SensitiveTextMasker
{
    /// <summary>Stage 1: the full free-text scrub applied to the HTTP-forwarded message body.</summary>
    public static string MaskForLogs(string text) =>
        string.IsNullOrEmpty(text)
            ? text
            : EmailMaskingOperator.Mask(
                CreditCardMaskingOperator.Mask(
                    FreeTextMaskingOperator.MaskUserProfiles(
                        FreeTextMaskingOperator.MaskUrlQueryValues(
                            FreeTextMaskingOperator.MaskCookieValues(
                                AuthTokenMaskingOperator.Mask(text))))));

    /// <summary>
    ///     Sentry field masking: redacts email addresses, applies the full log scrub of
    ///     <see cref="MaskForLogs"/>, then masks IP addresses.
    /// </summary>
    public static string MaskForSentry(string text) =>
        string.IsNullOrEmpty(text) ? text : IpAddressMaskingOperator.Mask(MaskForLogs(EmailMaskingOperator.Redact(text)));
}
