/*
 * Holds the 500 millisecond match timeout shared by the compiled patterns.
 */
using System;

namespace Dalrotix.Core.RegularExpressions;

internal static class RegexHelper
{
    public static TimeSpan DefaultTimeout { get; } = GetDefaultTimeout();

    private static TimeSpan GetDefaultTimeout() => TimeSpan.FromMilliseconds(500);
}
