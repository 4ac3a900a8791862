/*
 * Writes objects into a new Open XML spreadsheet file, one worksheet per insert call, by reading a
 * type's public properties through reflection. The constructor creates the package with a minimal
 * stylesheet and a shared string table. Both insert methods ask AddNewWorksheet for a registered
 * sheet with a unique name, build rows of cells through NewCell, then attach the filled SheetData
 * to the worksheet part and save. Text cells go through InsertSharedStringItem, which deduplicates
 * strings with a dictionary kept in step with the table. Properties marked
 * SheetMLNoExportAttribute are skipped, and FixedPointFormatAttribute supplies number formats for
 * decimal values.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

using AngleSharp.Common;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

/// <summary>
/// An instance belongs to the one file created in its constructor: the shared string index, the
/// sheet id counter and the used sheet names all describe that document.
/// </summary>
public class SpreadSheet
{
    /// <summary>
    /// Maps each text already written to its position in the shared string table, so a repeated
    /// string reuses one entry; its count equals the number of items appended to the table.
    /// </summary>
    private Dictionary<string, int> SharedStrings { get; set; } = [];
    private SharedStringTablePart _SharedStringPart;
    /// <summary>
    /// Value for the next sheet's SheetId; each AddNewWorksheet call takes one and increments it,
    /// giving 1, 2, 3 in creation order.
    /// </summary>
    private uint nextSheetId = 1;
    /// <summary>
    /// GetUniqueSheetName relies on Add returning false to detect a name already in use.
    /// </summary>
    private readonly HashSet<string> SheetNames = [];

    /// <summary>
    /// The file is created at once, and the shared string part is added here because
    /// InsertSharedStringItem reads it for every text cell.
    /// </summary>
    public SpreadSheet(string filePath)
    {
        Document = CreateSpreadsheet(filePath);
        _SharedStringPart = Document.WorkbookPart.AddNewPart<SharedStringTablePart>();
        _SharedStringPart.SharedStringTable = new SharedStringTable();
    }

    public SpreadsheetDocument Document { get; private set; }

    /// <summary>
    /// Once Document is null, the insert methods and AddNewWorksheet throw
    /// InvalidOperationException, and a second Close does nothing because of the null-conditional
    /// call.
    /// </summary>
    public void Close()
    {
        Document?.Dispose();
        Document = null;
    }

    private SpreadsheetDocument CreateSpreadsheet(string filepath)
    {
        var document = SpreadsheetDocument.Create(filepath, SpreadsheetDocumentType.Workbook);
        var workbookPart = document.AddWorkbookPart();
        if (document.WorkbookPart == null)
        {
            throw new OpenXmlPackageException("Could not create first workbook in document");
        }
        workbookPart.Workbook = new Workbook();
        WorkbookStylesPart workbookStylesPart = document.WorkbookPart.AddNewPart<WorkbookStylesPart>();
        // Each collection holds one default entry; NewCell gives every Date cell StyleIndex 2, so
        // reordering CellFormats changes how dates display.
        Stylesheet stylesheet = new()
        {
            // Required
            Fonts = new Fonts(new Font()),
            Fills = new Fills(new Fill()),
            Borders = new Borders(new Border()),
            CellStyleFormats = new CellStyleFormats(new CellFormat()),
            CellFormats = new CellFormats(new CellFormat(),                                               // StyleIndex = 0, Built - in General number format
                                                        new CellFormat() { NumberFormatId = 14, ApplyNumberFormat = true },  // StyleIndex = 1, Built-in Date format
                                                        new CellFormat() { NumberFormatId = 22, ApplyNumberFormat = true }   // StyleIndex = 2, Date format with time
                                          )
        };

        workbookStylesPart.Stylesheet = stylesheet;
        return document;
    }

    /// <summary>
    /// Writes a header row at startRow and one row per list item below it, with one column per
    /// exported property from startColumn on; it returns silently if no sheet could be created.
    /// </summary>
    public void InsertListToNewSheet<T>(IList<T> exportList, string sheetName = null, IList<string> columnHeaders = null, IProgress<double> progress = null, uint startRow = 1, uint startColumn = 1)
    {
        if (Document == null)
        {
            throw new InvalidOperationException("Attempt to add new sheet to closed document");
        }
        SpreadsheetDocument doc = Document;
        // Passing typeof(T) lets the sheet be named after the type when sheetName is null.
        MLWorksheet sheetInfo = AddNewWorksheet(sheetName, typeof(T));
        if (sheetInfo == null)
            return;
        var worksheet = sheetInfo.Worksheet;
        SheetData sheetData = sheetInfo.SheetData;
        var worksheetPart = sheetInfo.WorksheetPart;
        if (sheetData == null)
        {
            return;
        }
        // Built once as an array so the properties, column references, value types and formats
        // below line up by position.
        var propInfo = typeof(T).GetProperties().Where(p => !IsNoExport(p)).ToArray();

        // Row and column numbers are 1-based, so 0 is raised to 1.
        if (startRow < 1)
            startRow = 1;
        if (startColumn < 1)
            startColumn = 1;
        uint columnIndex = 0;
        // With startColumn 3, property 0 goes to column 3 and property 1 to column 4.
        var columnNames = propInfo.Select((p, i) => SheetML.Column((uint)i + startColumn)).ToArray();
        var contentTypes = SheetML.GetValueTypes(propInfo);
        var formatStrings = GetDecimalFormats(propInfo);

        // Add column headers to the spreadsheet as a row
        var cells = new List<Cell>();
        // A header list of the wrong length is ignored, not padded or cut: two headers for three
        // exported properties fall back to SheetML.GetName for every column.
        if (columnHeaders != null && columnHeaders.Count == propInfo.Count())
        {
            foreach (var col in columnHeaders)
            {
                var c = NewCell(col, CellType.SharedString, null);
                c.CellReference = columnNames[columnIndex++] + startRow;
                cells.Add(c);
            }
        }
        else
        {
            foreach (var prop in propInfo)
            {
                var c = NewCell(SheetML.GetName(prop), CellType.SharedString, null);
                c.CellReference = columnNames[columnIndex++] + startRow;
                cells.Add(c);
            }
        }

        sheetData.Append(new Row(cells) { RowIndex = startRow });

        int count = exportList.Count;
        int exportedRowCount = 0;
        int lastBlock = 0;

        foreach (var rowItem in exportList)
        {
            exportedRowCount++;
            // Incremented before writing, so the first item lands directly below the header row.
            startRow++;
            columnIndex = 0;
            cells.Clear();
            int i = 0;
            foreach (var property in propInfo)
            {
                var propValue = property.GetValue(rowItem);
                // A null value writes no cell but still advances both indexes, leaving a gap so
                // later values stay in their own columns.
                if (propValue == null)
                {
                    i++;
                    columnIndex ++;
                    continue;
                }
                string formatString = null;
                // Only decimal columns look up a format; without FixedPointFormatAttribute
                // formatString stays null.
                if (contentTypes[i] == CellType.DecimalNumber)
                    formatStrings.TryGetValue(property, out formatString);
                var c = NewCell(propValue, contentTypes[i++], formatString);
                c.CellReference = columnNames[columnIndex++] + startRow;
                cells.Add(c);

            }

            sheetData.Append(new Row(cells) { RowIndex = startRow });

            // Progress is reported only when the whole percentage changes: with 200 items, item 1
            // gives 0 and is skipped, item 2 gives 1 and reports 0.01. An empty list never enters
            // the loop, so count is never a zero divisor here.
            var nextBlock = (int)(100 * ((exportedRowCount) / ((double)count)));
            if (nextBlock != lastBlock)
            {
                if (progress != null)
                    progress.Report((exportedRowCount) / ((double)count));
                lastBlock = nextBlock;
            }
        }
        // Append the sheetData to the Worksheet
        worksheet.Append(sheetData);
        // Save the Worksheet to the WorksheetPart
        worksheetPart.Worksheet = worksheet;
        // Save the changes to the document
        doc.Save();
        // Report the progress as complete
        if (progress != null)
            progress.Report((1.0));
    }

    /// <summary>
    /// Keeps letters, digits and underscores, caps the name at 31 characters, and appends a number
    /// until the name has not been used.
    /// </summary>
    private string GetUniqueSheetName(string sheetName = null, Type type = null)
    {
        int guard = 0;
        string partialSheetName;
        string proposedSheetName;
        if (sheetName != null)
        {
            // "Q1 Sales!" becomes "Q1Sales"; a name with no allowed characters becomes "Sheet".
            partialSheetName = Regex.Replace(sheetName, @"[^0-9A-Za-z_]", "");
            if (partialSheetName.Length == 0)
                partialSheetName = "Sheet";
            var maxNameLength = Math.Min(partialSheetName.Length, 31);
            proposedSheetName = partialSheetName.Substring(0, maxNameLength);
        }
        else if (type != null)
        {
            // A generic type named "List`1" becomes "List1".
            partialSheetName = Regex.Replace(type.Name, @"[^0-9A-Za-z_]", "");
            var maxNameLength = Math.Min(partialSheetName.Length, 31);
            proposedSheetName = partialSheetName.Substring(0, maxNameLength);
        }
        else
        {
            // The first such sheet is "Sheet1"; a second clashes, guard 1 gives "Sheet1" again,
            // and guard 2 gives "Sheet2".
            partialSheetName = "Sheet";
            proposedSheetName = partialSheetName + "1";
        }

        // Suffixes go on partialSheetName, the full stripped name, not on the already cut
        // proposal.
        while (!SheetNames.Add(proposedSheetName))
        {
            guard++;
            var guardString = $"{guard}";
            if (guardString.Length + partialSheetName.Length > 31)
            {
                // For a 40-character name and guard 1, 1 + 40 exceeds 31, so min(39, 30) keeps 30
                // characters and "1" makes 31.
                var partialNameLength = Math.Min(partialSheetName.Length - guardString.Length, 31 - guardString.Length);
                var partial = partialSheetName.Substring(0, partialNameLength);
                proposedSheetName = $"{partial}{guard}";
            }
            else
                proposedSheetName = $"{partialSheetName}{guard}";
        }

        return proposedSheetName;
    }

    /// <summary>
    /// Writes one row per exported property of a single object, with no header: the label in
    /// startColumn, a scalar value in the next column, or a collection's items spread across the
    /// columns from there on.
    /// </summary>
    public void InsertObjectToNewSheet<T>(T exportClass, string sheetName = null, IList<string> rowNames = null, uint startRow = 1, uint startColumn = 1)
    {
        if (Document == null)
        {
            throw new InvalidOperationException("Attempt to add new sheet to closed document");
        }
        SpreadsheetDocument doc = Document;
        MLWorksheet sheetInfo = AddNewWorksheet(sheetName, typeof(T));
        if (sheetInfo == null)
            return;
        Worksheet worksheet = sheetInfo.Worksheet;
        SheetData sheetData = sheetInfo.SheetData;
        WorksheetPart worksheetPart = sheetInfo.WorksheetPart;
        if (sheetData == null)
        {
            return;
        }
        var propInfo = typeof(T).GetProperties().Where(p => !IsNoExport(p));

        if (startRow < 1)
            startRow = 1;
        if (startColumn < 1)
            startColumn = 1;
        var rowRef = startRow;
        var formatStrings = GetDecimalFormats(propInfo);

        var cells = new List<Cell>();
        foreach (var prop in propInfo)
        {
            var currentColumn = startColumn + 1;
            var rowName = prop.Name;
            // rowRef - startRow is the zero-based index of the current property, so rowNames[k]
            // labels the k-th exported property and missing entries fall back to the property
            // name.
            if (rowNames != null && rowNames.Count > (rowRef - startRow))
            {
                rowName = rowNames.GetItemByIndex((int)(rowRef - startRow));
            }

            var c = NewCell(rowName, CellType.SharedString, null);
            c.CellReference = SheetML.Column(startColumn) + rowRef;
            cells.Add(c);

            var obj = prop.GetValue(exportClass);
            // A null property still gets a row holding only its label.
            if (obj != null)
            {
                // A string is not an ICollection, so it becomes one cell, while arrays and lists
                // spread out.
                if (obj is ICollection collection)
                {
                    foreach (var item in collection)
                    {
                        // A null item leaves its column empty but keeps later items in place.
                        if (item == null)
                        {
                            currentColumn++;
                            continue;
                        }
                        // The cell type comes from each item's runtime type, but the format comes
                        // from the property, so one FixedPointFormatAttribute applies to every
                        // decimal item in the collection.
                        var valueType = SheetML.GetValueType(item.GetType());
                        var formatString = default(string);
                        if (valueType == CellType.DecimalNumber)
                            formatStrings.TryGetValue(prop, out formatString);
                        c = NewCell(item, valueType, formatString);
                        c.CellReference = SheetML.Column(currentColumn++) + rowRef;
                        cells.Add(c);
                    }
                }
                else
                {
                    var valueType = SheetML.GetValueType(prop);
                    var formatString = default(string);
                    if (valueType == CellType.DecimalNumber)
                        formatStrings.TryGetValue(prop, out formatString);
                    c = NewCell(obj, valueType, formatString);
                    c.CellReference = SheetML.Column(currentColumn) + rowRef;
                    cells.Add(c);
                }
            }

            sheetData.Append(new Row(cells) { RowIndex = rowRef });
            rowRef++;
            cells.Clear();
        }

        // Append the sheetData to the Worksheet
        worksheet.Append(sheetData);
        // Save the Worksheet to the WorksheetPart
        worksheetPart.Worksheet = worksheet;
        // Save the changes to the document
        doc.Save();
    }

    /// <summary>
    /// Only properties that carry FixedPointFormatAttribute get an entry, so TryGetValue leaves the
    /// format null for the rest.
    /// </summary>
    private Dictionary<object, string> GetDecimalFormats(IEnumerable<PropertyInfo> properties)
    {
        var formatStrings = new Dictionary<object, string>();

        foreach (var prop in properties)
        {
            var formatAttributeString = (prop.GetCustomAttributes(false).FirstOrDefault(a => a is FixedPointFormatAttribute) as FixedPointFormatAttribute)?.Format;

            if (formatAttributeString != null)
                formatStrings[prop] = formatAttributeString;
        }

        return formatStrings;
    }
    private bool IsNoExport(PropertyInfo prop)
       => prop.GetCustomAttributes(false).FirstOrDefault(a => a is SheetMLNoExportAttribute) != null;

    /// <summary>
    /// With no type passed, the name comes from sheetName or the "Sheet" fallback; the optional
    /// header row is written at ws.NextRow, and the post-increment then moves NextRow past it.
    /// </summary>
    public MLWorksheet AddNewWorksheet(string sheetName, IList<string> headerNames = null)
    {
        var ws = AddNewWorksheet(sheetName, (Type)null);
        if (ws == null)
            return null;
        // Add column headers to the spreadsheet as a row
        if (headerNames != null)
            AddRowToSheet(ws.SheetData, ws.NextRow++, headerNames.ToArray());

        return ws;
    }
    /// <summary>
    /// Adds a worksheet part and a Sheet entry in the workbook's Sheets list that points to it by
    /// relationship id, with the next SheetId and a unique name. The returned Worksheet and
    /// SheetData are new and not yet attached: the insert methods append the SheetData and assign
    /// the Worksheet to the part, replacing the one created here.
    /// </summary>
    private MLWorksheet AddNewWorksheet(string sheetName, Type type)
    {
        if (Document == null)
        {
            throw new InvalidOperationException("Attempt to add new sheet to closed document");
        }
        SpreadsheetDocument doc = Document;

        // A null return makes the callers return without writing anything.
        if (doc.WorkbookPart == null)
            return null;

        // Add a WorksheetPart to the WorkbookPart.
        WorksheetPart worksheetPart = doc.WorkbookPart.AddNewPart<WorksheetPart>();

        // Create the Worksheet object with the SheetData object.
        worksheetPart.Worksheet = new Worksheet(new SheetData());

        // Add a Sheet to the Sheets collection of the Workbook.
        Sheets sheets = doc.WorkbookPart.Workbook.GetFirstChild<Sheets>();
        // The workbook starts empty in CreateSpreadsheet, so the first call creates the Sheets
        // element.
        if (sheets == null)
        {
            sheets = doc.WorkbookPart.Workbook.AppendChild(new Sheets());
        }

        Sheet sheet = new()
        {
            Id = doc.WorkbookPart.GetIdOfPart(worksheetPart),
            SheetId = new UInt32Value(nextSheetId++),
            Name = GetUniqueSheetName(sheetName, type)
        };
        sheets.AppendChild(sheet);


        // Create SheetData object to store rows and cells
        var worksheet = new Worksheet();
        var sheetData = new SheetData();

        return new MLWorksheet(worksheet, worksheetPart, sheetData);
    }

    /// <summary>
    /// Values always start in the first column, whatever startColumn was used elsewhere, and null
    /// values leave an empty column. The cell type comes from the static type T, so every value in
    /// the row is treated alike.
    /// </summary>
    public void AddRowToSheet<T>(SheetData sheetData, uint row, params T[] values)
    {
        uint cellRef = 1;
        List<Cell> myCells = new();
        foreach (var val in values)
        {
            if (val == null)
            {
                cellRef++;
                continue;
            }
            // No format string is passed, so decimal values get default double formatting.
            var c = NewCell(val, SheetML.GetValueType(typeof(T)));
            c.CellReference = SheetML.Column(cellRef++) + row;
            myCells.Add(c);
        }
        // Add the cells to the row
        sheetData.Append(new Row(myCells) { RowIndex = row });
    }

    /// <summary>
    /// Callers skip null values before calling, because a null value throws ArgumentNullException
    /// here.
    /// </summary>
    private Cell NewCell(Object data, CellType contentType, string formatString = null)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data), "Adding cell without a value makes no sense");
        }
        Cell newCell = new();

        switch (contentType)
        {
            // Create a new cell with the specified value and type
            case CellType.Date:
                // Dates are stored as OLE Automation serial numbers, where midday is the day
                // number plus .5; the cast unboxes, so data must be a DateTime.
                newCell = new Cell
                {
                    CellValue = new CellValue(((DateTime)data).ToOADate().ToString(CultureInfo.InvariantCulture)),
                    DataType = CellValues.Number,
                    StyleIndex = 2
                };
                break;
            case CellType.IntegerNumber:
                newCell = new Cell
                {
                    CellValue = new CellValue(data.ToString()),
                    DataType = CellValues.Number
                };
                break;
            case CellType.DecimalNumber:
                // The cast unboxes, so data must be a boxed double; a format of "0.00" turns
                // 3.14159 into "3.14", and the invariant culture keeps the '.' separator on any
                // machine.
                newCell = new Cell
                {
                    CellValue = new CellValue(((double)data).ToString(formatString, CultureInfo.InvariantCulture)),
                    DataType = CellValues.Number
                };
                break;
            case CellType.SharedString:
                // The text is stored once in the shared string table, and the cell holds only its
                // index.
                int sharedStringId = InsertSharedStringItem(data.ToString());
                newCell = new Cell
                {
                    CellValue = new CellValue(sharedStringId),
                    DataType = CellValues.SharedString
                };
                break;
            case CellType.Boolean:
                break;
            case CellType.Error:
                break;
            case CellType.String:
                break;
            case CellType.InlineString:
                break;
            // Any content type not matched above gets a cell that points to an empty shared string
            // rather than one with no value.
            default:
                // create empty cell
                newCell = new Cell
                {
                    CellValue = new CellValue(InsertSharedStringItem(string.Empty)),
                    DataType = CellValues.SharedString
                };
                break;
        }

        return newCell;
    }

    /// <summary>
    /// Returns the zero-based table position of text and appends an item only for text not seen
    /// before: "A" gives 0, "B" gives 1, and "A" again gives 0.
    /// </summary>
    private int InsertSharedStringItem(string text)
    {
        // Get the SharedStringTable object from the SharedStringTablePart object
        SharedStringTable sharedStringTable = _SharedStringPart.SharedStringTable;

        // Find the SharedStringItem object with the specified text
        if (SharedStrings.TryGetValue(text, out int index))
        {
            // If the item is found, return its index
            return index;
        }
        else
        {
            // If the item is not found, append a new item with the specified text and return its index
            sharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
            // Count is read before the indexer adds the key, so the new text gets the number of
            // items before it, which is its position in the table.
            return SharedStrings[text] = SharedStrings.Count;
        }
    }
}
