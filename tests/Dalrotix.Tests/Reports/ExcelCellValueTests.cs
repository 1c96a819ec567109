/*
 * Writes a value into cell A1 of a new ClosedXML workbook through the exporter's static
 * AddCellValue and reads it back as a typed cell value. The current culture is de-DE, which uses a
 * decimal comma. A double, a decimal and a date must each come back as the same number or date,
 * not as text.
 */
using System.Globalization;
using ClosedXML.Excel;
using Dalrotix.Core.Exporting;
using Xunit;

namespace Dalrotix.Tests.Reports;

/// <summary>
/// Numbers and dates written to an xlsx export keep their value whatever the current culture.
/// </summary>
public class ExcelCellValueTests
{
    /// <summary>
    /// Declared abstract and never instantiated. It exists only to reach AddCellValue from the base
    /// class.
    /// </summary>
    private abstract class Cells(Serilog.ILogger logger) : ExcelExporterBaseClosedXml(logger)
    {
        public static XLCellValue Write(object value)
        {
            using var workbook = new XLWorkbook();
            workbook.Worksheets.Add("Sheet");
            AddCellValue(workbook, "Sheet", 1, 1, value);
            // The cell is read before the workbook is disposed at the end of the method.
            return workbook.Worksheet("Sheet").Cell(1, 1).Value;
        }
    }

    [Fact]
    public void FractionsAndDatesKeepTheirValueUnderADecimalCommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal(1.5, Cells.Write(1.5).GetNumber());
            // The decimal 2.25m must come back as the number 2.25.
            Assert.Equal(2.25, Cells.Write(2.25m).GetNumber());
            Assert.Equal(new DateTime(2024, 3, 5), Cells.Write(new DateTime(2024, 3, 5)).GetDateTime());
        }
        finally
        {
            // The original culture is put back so later tests do not run under de-DE.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
