/*
 * Turns a combined provider value into a comma-separated list with one name per set flag,
 * preferring each member's Description attribute; None gives an empty string.
 */
using System.ComponentModel;
using System.Reflection;

namespace Dalrotix.Core.Cdn;

public static class CdnWafProviderExtensions
{
    public static string ToDisplayString(this CdnWafProvider provider)
    {
        if (provider == CdnWafProvider.None)
        {
            return string.Empty;
        }

        var names = new List<string>();
        foreach (CdnWafProvider value in Enum.GetValues<CdnWafProvider>())
        {
            if (value == CdnWafProvider.None || !provider.HasFlag(value))
            {
                continue;
            }

            // Reflection finds the member's Description attribute; members without one fall back
            // to ToString.
            var field = typeof(CdnWafProvider).GetField(value.ToString());
            var attr = field?.GetCustomAttribute<DescriptionAttribute>();
            names.Add(attr?.Description ?? value.ToString());
        }

        return string.Join(", ", names);
    }
}
