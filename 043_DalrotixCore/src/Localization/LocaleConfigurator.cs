/*
 * Sets the current culture and UI culture, either to a named locale or to a new copy of the
 * current culture whose negative numbers use a leading hyphen-minus. SetNumberFormats catches and
 * logs its own failures. SetCulture lets culture lookup errors reach the caller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Serilog;
using Dalrotix.Json;

namespace Dalrotix.Core.Localization;

[SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters")]
[SuppressMessage("Style", "IDE0060:Remove unused parameter")]
public static class LocaleConfigurator
{
    public static void SetCulture(string locale)
    {
        var culture = CultureInfo.CreateSpecificCulture(locale);
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    public static void SetNumberFormats(ILogger? logger = null)
    {
        _ = JsonHelper.HasScandiMinus;

        try
        {
            logger?.Information("Current Culture {Name}", CultureInfo.CurrentCulture.Name);

            // CreateSpecificCulture returns a new, writable instance, so its NumberFormat can be
            // edited below.
            var culture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name);

            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;

            // Pattern 1 is "-n": with the "N" format, a negative number's sign comes directly
            // before the digits.
            CultureInfo.CurrentCulture.NumberFormat.NumberNegativePattern = 1;
            CultureInfo.CurrentUICulture.NumberFormat.NumberNegativePattern = 1;

            CultureInfo.CurrentCulture.NumberFormat.NegativeSign = "-";
            CultureInfo.CurrentUICulture.NumberFormat.NegativeSign = "-";

            // Names like "de-DE" log a warning, while "en-US" does not.
            if (!CultureInfo.CurrentCulture.Name.Contains("en-", StringComparison.OrdinalIgnoreCase))
            {
                logger?.Warning("Current Culture NumberFormat Updated {Name}", CultureInfo.CurrentCulture.Name);
            }
        }
        catch (Exception ex)
        {
            logger?.Error(ex, "Error setting up CultureInfo NumberFormat.");
        }
    }
}
