// Stand-in for the data shapes of Google.Apis.Sheets.v4.Data (no registry here serves that package): only the types and
// properties the Sheets export reads and writes; they travel as the Sheets REST API's camelCase JSON.
using System.Collections.Generic;

namespace Google.Apis.Sheets.v4.Data;

/// <summary>
/// There is no Properties member, so a fetched spreadsheet's title is dropped; the real Spreadsheet
/// also carries Properties, SpreadsheetUrl and NamedRanges.
/// </summary>
public class Spreadsheet
{
    public string SpreadsheetId { get; set; }
    public IList<Sheet> Sheets { get; set; }
    public IList<DeveloperMetadata> DeveloperMetadata { get; set; }
}

public class Sheet { public SheetProperties Properties { get; set; } }

public class DeveloperMetadata
{
    public string MetadataKey { get; set; }
    public string MetadataValue { get; set; }
}

public class SpreadsheetProperties { public string Title { get; set; } }

public class SheetProperties
{
    public int? SheetId { get; set; }
    public string Title { get; set; }
    public GridProperties GridProperties { get; set; }
}

/// <summary>
/// There is no RowCount or ColumnCount, which the real GridProperties has, so sheet sizes that are
/// sent or returned are not carried.
/// </summary>
public class GridProperties
{
    public int? FrozenRowCount { get; set; }
    public int? FrozenColumnCount { get; set; }
}

public class BatchUpdateSpreadsheetRequest { public IList<Request> Requests { get; set; } }

/// <summary>
/// Only SpreadsheetId is kept; the real response also carries Replies, such as an AddSheet reply
/// with the new sheet's id, and UpdatedSpreadsheet.
/// </summary>
public class BatchUpdateSpreadsheetResponse { public string SpreadsheetId { get; set; } }

public class Request
{
    public AddSheetRequest AddSheet { get; set; }
    public DeleteSheetRequest DeleteSheet { get; set; }
    public UpdateSheetPropertiesRequest UpdateSheetProperties { get; set; }
    public UpdateSpreadsheetPropertiesRequest UpdateSpreadsheetProperties { get; set; }
    public DeleteDimensionRequest DeleteDimension { get; set; }
    public AppendDimensionRequest AppendDimension { get; set; }
    public PasteDataRequest PasteData { get; set; }
    public RepeatCellRequest RepeatCell { get; set; }
    public AddBandingRequest AddBanding { get; set; }
    public UpdateBordersRequest UpdateBorders { get; set; }
}

public class AddSheetRequest { public SheetProperties Properties { get; set; } }

public class DeleteSheetRequest { public int? SheetId { get; set; } }

public class UpdateSheetPropertiesRequest
{
    public SheetProperties Properties { get; set; }
    public string Fields { get; set; }
}

public class UpdateSpreadsheetPropertiesRequest
{
    public SpreadsheetProperties Properties { get; set; }
    public string Fields { get; set; }
}

public class DeleteDimensionRequest { public DimensionRange Range { get; set; } }

public class DimensionRange
{
    public int? SheetId { get; set; }
    public string Dimension { get; set; }
    public int? StartIndex { get; set; }
    public int? EndIndex { get; set; }
}

public class AppendDimensionRequest
{
    public int? SheetId { get; set; }
    public string Dimension { get; set; }
    public int? Length { get; set; }
}

public class PasteDataRequest
{
    public GridCoordinate Coordinate { get; set; }
    public string Data { get; set; }
    public string Type { get; set; }
    public string Delimiter { get; set; }
}

public class GridCoordinate
{
    public int? SheetId { get; set; }
    public int? RowIndex { get; set; }
    public int? ColumnIndex { get; set; }
}

public class GridRange
{
    public int? SheetId { get; set; }
    public int? StartRowIndex { get; set; }
    public int? EndRowIndex { get; set; }
    public int? StartColumnIndex { get; set; }
    public int? EndColumnIndex { get; set; }
}

public class RepeatCellRequest
{
    public GridRange Range { get; set; }
    public CellData Cell { get; set; }
    public string Fields { get; set; }
}

public class CellData { public CellFormat UserEnteredFormat { get; set; } }

public class CellFormat { public TextFormat TextFormat { get; set; } }

public class TextFormat
{
    public string FontFamily { get; set; }
    public bool? Bold { get; set; }
    public Color ForegroundColor { get; set; }
}

public class Color
{
    public float? Red { get; set; }
    public float? Green { get; set; }
    public float? Blue { get; set; }
    public float? Alpha { get; set; }
}

public class AddBandingRequest { public BandedRange BandedRange { get; set; } }

public class BandedRange
{
    public GridRange Range { get; set; }
    public BandingProperties RowProperties { get; set; }
}

public class BandingProperties
{
    public Color HeaderColor { get; set; }
    public Color FirstBandColor { get; set; }
    public Color SecondBandColor { get; set; }
}

public class UpdateBordersRequest
{
    public GridRange Range { get; set; }
    public Border Top { get; set; }
    public Border Bottom { get; set; }
    public Border InnerHorizontal { get; set; }
}

public class Border
{
    public string Style { get; set; }
    public int? Width { get; set; }
    public Color Color { get; set; }
}
