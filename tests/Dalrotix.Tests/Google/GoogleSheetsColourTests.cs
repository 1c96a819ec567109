using Dalrotix.Core.Google.GoogleSheets;
using Xunit;

namespace Dalrotix.Tests.Google;

public sealed class GoogleSheetsColourTests
{
    [Fact]
    public void Unset_colour_takes_the_default()
    {
        // A formatting setting left empty arrives as null; the export's default is "#FFFFFF".
        var colour = GoogleSheetsColour.HexToColor(null, "#FFFFFF");

        Assert.Equal(new float?[] { 1, 1, 1 }, new[] { colour.Red, colour.Green, colour.Blue });
    }
}
