/*
 * Formats numbers compactly for display. Null or zero becomes '0', values above 999,999 become
 * millions with one decimal and 'M', and values above 999 become thousands with 'K'. Anything
 * else, including negatives, is printed unchanged.
 */
using System;

namespace Dalrotix.Core.WebsiteAuditor.UI
{
    internal static class Utils
    {

        public static string Shorten(int? value)
        {
            if (value == null || value == 0)
            {
                return "0";
            }

            if (value > 999999)
            {
                // Example: 2,345,678 / 1,000,000 = 2.345678, which rounds to 2.3 and gives '2.3M'.
                // Interpolation uses the current culture, so the decimal mark may be a comma.
                return $"{Math.Round(value.Value / 1000000.0, 1, MidpointRounding.AwayFromZero)}M";
            }

            if (value > 999)
            {
                return $"{Math.Round(value.Value / 1000.0, 1, MidpointRounding.AwayFromZero)}K";
            }
            return $"{value}";
        }

        public static string Shorten(decimal? value)
        {
            if (value == null || value == 0)
            {
                return "0";
            }

            // Below 1,000 the decimal overload prints the value with its own scale, so 12.50m
            // becomes '12.50'.
            if (value > 999999)
            {
                return $"{Math.Round(value.Value / 1000000, 1, MidpointRounding.AwayFromZero)}M";
            }

            if (value > 999)
            {
                return $"{Math.Round(value.Value / 1000, 1, MidpointRounding.AwayFromZero)}K";
            }
            return $"{value}";
        }

    }

}
