/*
 * Checks that DynamicConverter.Convert turns an object into a dictionary keyed by property name,
 * and that a DateTime keeps its day and month while the current culture is en-GB.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dalrotix.Core.Reports;
using Xunit;

namespace Dalrotix.Tests.Reports;

/// <summary>
/// Report rows are turned into display values by DynamicConverter.
/// </summary>
public class DynamicConverterTests
{
    private sealed class Row
    {
        public DateTime Crawled { get; set; }
    }

    [Fact]
    public void DateKeepsDayAndMonthUnderADayFirstCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under en-GB, 5 March 2024 prints as 05/03/2024. The assertion requires month 3 and day
        // 5, which rules out any swap of day and month.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            var row = (IDictionary<string, object>)DynamicConverter.Convert(new Row { Crawled = new DateTime(2024, 3, 5) }, false);

            Assert.Equal(new DateTime(2024, 3, 5), row["Crawled"]);
        }
        finally
        {
            // The current culture is reset because the change would otherwise carry over to later
            // code on the same thread.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
