using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Logging;
using System.Globalization;
using Path = System.IO.Path;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data
{
    /// <summary>
    /// Utility functions for handling the SheetML standard for Xlsx-files.
    /// Taken from: https://docs.microsoft.com/en-us/office/open-xml/how-to-create-a-spreadsheet-document-by-providing-a-file-path
    /// </summary>
    public static class SheetML
    {
        /// <summary>
        /// Create a new Spreadsheet, and add default Workbook Part to it.
        /// </summary>
        /// <param name="filepath">Path and filename for spreadsheet file.</param>
        /// <returns>Spreadsheet document object.</returns>
        public static SpreadsheetDocument CreateSpreadsheet(string filepath)
        {
            // Create a spreadsheet document by supplying the filepath.
            // By default, AutoSave = true, Editable = true, and Type = xlsx. 
            SpreadsheetDocument spreadsheetDocument =
                SpreadsheetDocument.Create(filepath, SpreadsheetDocumentType.Workbook);

            // Add a WorkbookPart to the document.
            WorkbookPart? workbookpart = spreadsheetDocument.AddWorkbookPart();
            if (spreadsheetDocument.WorkbookPart == null)
                return null;
            workbookpart.Workbook = new Workbook();

            // Set the Styles Part.
            WorkbookStylesPart workbookStylesPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>();
            // Fixing number formats.
            workbookStylesPart.Stylesheet = new Stylesheet
            {
                Fonts = new Fonts(new Font()),
                Fills = new Fills(new Fill()),
                Borders = new Borders(new Border()),
                CellStyleFormats = new CellStyleFormats(new CellFormat()),
                CellFormats = new CellFormats(
                    new CellFormat(),
                    new CellFormat { NumberFormatId = 14, ApplyNumberFormat = true }, // Date.
                    new CellFormat { NumberFormatId = 22, ApplyNumberFormat = true } // Datetime
                ),
            };

            return spreadsheetDocument;
        }

        /// <summary>
        /// Insert a sharedStringItem into the sharedStringTablePart.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="sharedStrings">List og already inserted sharedstrings.</param>
        /// <param name="sharedStringTable">The table of shared strings.
        /// This ensures no duplicates are added, and thus makes the file smaller.
        /// </param>
        /// <returns>The index of the specific part in the stringtable.</returns>
        public static int InsertSharedStringItem(string text, Dictionary<string, int> sharedStrings, SharedStringTable sharedStringTable)
        {
            int index;
            if (sharedStrings.TryGetValue(text, out index))
                return index;
            else
            {
                // The text does not exist in the part. Create the SharedStringItem and return its index.
                sharedStringTable.AppendChild(new SharedStringItem(new Text(text)));
                return sharedStrings[text] = sharedStrings.Count;
            }
        }

        /// <summary>
        /// Translates a number into its Excel equivalent (see https://stackoverflow.com/a/848597).
        /// </summary>
        /// <param name="col">Column to translate.</param>
        /// <returns>Translated letter as a string</returns>
        public static string Column(uint col)
        {
            if (col < 1 || col > 16384)
                throw new ArgumentException("col must be >= 1 and <= 16384");

            if (col <= 26)
                return ((char)(col + 'A' - 1)).ToString();
            if (col <= 702)
            {
                var first = (char)((col - 1) / 26 + 'A' - 1);
                var second = (char)((col % 26) + 'A' - 1);
                if (second == '@') second = 'Z';

                return string.Format("{0}{1}", first, second);
            }
            else
            {
                var first = (char)((col - 1) / 702 + 'A' - 1);
                var second = (char)(((col - 1) / 26) % 26 + 'A' - 1);
                var third = (char)((col % 26) + 'A' - 1);
                if (third == '@') third = 'Z';

                return string.Format("{0}{1}{2}", first, second, third);
            }
        }

        /// <summary>
        /// Exports a list to a simple SheetML-sheet.
        /// </summary>
        /// <typeparam name="T">The type of the items inside the list.</typeparam>
        /// <param name="filepath">Path to the excelfile.</param>
        /// <param name="exportList">The list to export.</param>
        /// <param name="progress">Progress object for giving progress to UI.</param>
        public static void ExportList<T>(string filepath, List<T> exportList, IProgress<double>? progress = null)
        {
            if (exportList.Count < 1)
                return;

            SpreadsheetDocument? doc = CreateSpreadsheet(filepath);

            if (doc == null || doc.WorkbookPart == null)
                return;

            Dictionary<string, int> sharedStrings = new Dictionary<string, int>();

            InsertListToNewSheet(doc, sharedStrings, exportList, progress);

            doc.Dispose();
        }

        /// <summary>
        /// Insert a list and its contents to a new sheet in the spreadsheet.
        /// </summary>
        /// <typeparam name="T">Type of the items inside the list.</typeparam>
        /// <param name="spreadSheet">The spreadsheet to insert data into.</param>
        /// <param name="sharedStrings">Dictionary of shared strings, to avoid duplication.</param>
        /// <param name="exportList">The list to export.</param>
        /// <param name="progress">Progress object for giving progress to UI.</param>
        /// <param name="startRow">Which row to start inserting the list.</param>
        /// <param name="startColumn">Which column to start inserting the list.</param>
        public static void InsertListToNewSheet<T>(SpreadsheetDocument spreadSheet, Dictionary<string, int> sharedStrings, List<T> exportList, IProgress<double>? progress, uint startRow = 1, uint startColumn = 1)
        {
            if (spreadSheet.WorkbookPart == null)
                return;
            WorksheetPart workSheetPart = spreadSheet.WorkbookPart.AddNewPart<WorksheetPart>();
            workSheetPart.Worksheet = new Worksheet(new SheetData());

            Sheets? sheets = spreadSheet.WorkbookPart.Workbook.GetFirstChild<Sheets>();

            // If the workbook doesn't have any sheets, add a new one
            if (sheets == null)
                sheets = spreadSheet.WorkbookPart.Workbook.AppendChild(new Sheets());

            Sheet sheet = new Sheet()
            {
                Id = spreadSheet.WorkbookPart.GetIdOfPart(workSheetPart),
                SheetId = 1,
                Name = $"{typeof(T).Name}"
            };

            sheets.AppendChild(sheet);

            Worksheet worksheet = new Worksheet();
            SheetData sheetData = new SheetData();


            if (sheetData == null)
                return;

            // Set column names
            var properties = typeof(T).GetProperties().Where(p => !IsNoExport(p));

            if (startRow < 1)
                startRow = 1;

            if (startColumn < 1)
                startColumn = 1;

            // Start index of column, 0-indexed.
            uint columnIndex = 0;

            string[] columnLetters = properties.Select((p, i) => Column((uint)i + startColumn)).ToArray();

            // Get list for valuetypes to make datatype conversion faster.
            CellType[] valueTypes = GetValueTypes(properties);

            // Create shared string table for storing shared strings.
            SharedStringTablePart sharedStringTablePart;
            if (spreadSheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().Any())
                sharedStringTablePart = spreadSheet.WorkbookPart.GetPartsOfType<SharedStringTablePart>().First();
            else
                sharedStringTablePart = spreadSheet.WorkbookPart.AddNewPart<SharedStringTablePart>();
            if (sharedStringTablePart.SharedStringTable == null)
                sharedStringTablePart.SharedStringTable = new SharedStringTable();
            var sharedStringTable = sharedStringTablePart.SharedStringTable;

            List<Cell> headerRowCells = new();
            foreach (var prop in properties)
            {
                var cell = NewCell(spreadSheet, prop.GetName(), CellType.SharedString, sharedStrings, sharedStringTable);
                if (cell != null)
                {
                    cell.CellReference = columnLetters[columnIndex] + $"{startRow}";
                    headerRowCells.Add(cell);
                }
                columnIndex++;
            }
            sheetData.Append(new Row(headerRowCells) { RowIndex = startRow });

            // Insert the rest of cells from list items
            int items = exportList.Count();
            int itemCount = 0;
            int lastProgress = 0;
            foreach (var item in exportList)
            {
                itemCount++;
                startRow++;
                columnIndex = 0; // Reset column index.
                headerRowCells.Clear();

                int valueType = 0;
                foreach (var prop in properties)
                {
                    var value = prop.GetValue(item);
                    if (value == null)
                    {
                        valueType++;
                        columnIndex++;
                        continue;
                    }
                    var cell = NewCell(spreadSheet, value, valueTypes[valueType++], sharedStrings, sharedStringTable);
                    if (cell != null)
                    {
                        cell.CellReference = columnLetters[columnIndex] + $"{startRow}";
                        headerRowCells.Add(cell);
                    }
                    columnIndex++;
                }

                sheetData.Append(new Row(headerRowCells) { RowIndex = startRow });

                // Report progress for each percentage.
                int progressCount = (int)(100 * (itemCount / (double)items));
                if (progressCount != lastProgress)
                {
                    if (progress != null)
                        progress.Report(itemCount / (double)items);
                    lastProgress = progressCount;
                }
            }

            // Add sheetdata to worksheet.
            worksheet.Append(sheetData);

            // Add completed worksheet to workbookpart.
            workSheetPart.Worksheet = worksheet;
            spreadSheet.Save();

            if (progress != null)
                progress.Report(1);
        }

        /// <summary>
        /// Get all corresponding <see cref="CellType"/> from a list of properties.
        /// </summary>
        /// <param name="props">List of properties.</param>
        /// <returns>Array of celltypes, corresponding to each property, one-to-one.</returns>
        public static CellType[] GetValueTypes(this IEnumerable<System.Reflection.PropertyInfo> props)
        {
            CellType[] valueTypes = new CellType[props.Count()];
            int count = 0;
            foreach (var prop in props)
            {
                valueTypes[count] = prop.GetValueType();
                count++;
            }

            return valueTypes;
        }

        /// <summary>
        /// Translates a propertyInfo type to cell type.
        /// </summary>
        /// <param name="propertyInfo">Property type object.</param>
        /// <returns>Translated cell type.</returns>
        public static CellType GetValueType(this System.Reflection.PropertyInfo propertyInfo)
        {
            return GetValueType(propertyInfo.PropertyType);
        }

        /// <summary>
        /// Translates a type to a cell type.
        /// </summary>
        /// <param name="t">type.</param>
        /// <returns>Translated cell type.</returns>
        public static CellType GetValueType(this Type t)
        {
            var type = Nullable.GetUnderlyingType(t) ?? t;
            if (type.IsEnum)
                return CellType.SharedString;

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Object:
                case TypeCode.Boolean:
                case TypeCode.Char:
                case TypeCode.String:
                {
                    return CellType.SharedString;
                }
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                {
                    return CellType.IntegerNumber;
                }
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                {
                    return CellType.DecimalNumber;
                }
                case TypeCode.DateTime:
                {
                    return CellType.Date;
                }
                case TypeCode.Empty:
                case TypeCode.DBNull:
                {
                    return CellType.Error;
                }
                default:
                    return CellType.SharedString;
            }
        }

        /// <summary>
        /// Gets the column name from <see cref="System.ComponentModel.DisplayNameAttribute"/> if available, otherwise the actual PropertyName.
        /// </summary>
        /// <param name="prop">Property to get name from.</param>
        /// <returns>The name as a string.</returns>
        public static string GetName(this System.Reflection.PropertyInfo prop)
        {
            var attr = prop.GetCustomAttributes(typeof(System.ComponentModel.DisplayNameAttribute), false).SingleOrDefault() as System.ComponentModel.DisplayNameAttribute;

            if (attr != null)
                return attr.DisplayName;
            return prop.Name;
        }

        /// <summary>
        /// Checks if a <see cref="System.Reflection.PropertyInfo"/> has the <see cref="SheetMLNoExportAttribute"/>-attribute.
        /// </summary>
        /// <param name="prop">Property to check.</param>
        /// <returns>True if no-export attribute exists.</returns>
        private static bool IsNoExport(System.Reflection.PropertyInfo prop)
        {
            var attrs = prop.GetCustomAttributes(false);
            return attrs.FirstOrDefault(a => a is SheetMLNoExportAttribute) != null;
        }

        /// <summary>
        /// Create a new Cell with type.
        /// </summary>
        /// <param name="spreadSheet">The spreadsheet to insert shared strings in.</param>
        /// <param name="data">Content of the cell as type object. Must be a valid type for contentType param in <see cref="CellType"/>.</param>
        /// <param name="contentType">Type of the cell, and its content. See https://docs.microsoft.com/en-us/dotnet/api/documentformat.openxml.spreadsheet.cell </param>
        /// <param name="sharedStrings">List of shared strings already inserted in the table.</param>
        /// <param name="sharedStringTable">The complete list of shared strings.</param>
        /// <returns>The created cell.</returns>
        public static Cell? NewCell(SpreadsheetDocument spreadSheet, object data, CellType contentType, Dictionary<string, int> sharedStrings, SharedStringTable sharedStringTable)
        {
            if (data == null)
                return null;
            string? value;
            Cell? cell = null;
            switch (contentType)
            {
                case CellType.Date:
                {
                    cell = new Cell
                    {
                        CellValue = new CellValue(((DateTime)data).ToOADate().ToString(CultureInfo.InvariantCulture)),
                        DataType = CellValues.Number,
                        StyleIndex = 2u
                    };
                    break;
                }
                case CellType.IntegerNumber:
                case CellType.DecimalNumber:
                {
                    value = Convert.ToString(data, CultureInfo.InvariantCulture);
                    if (value == null) return null;
                    cell = new Cell
                    {
                        CellValue = new CellValue(value),
                        DataType = CellValues.Number
                    };
                    break;
                }
                case CellType.SharedString:
                {
                    value = data.ToString();
                    if (value == null) return null;
                    cell = new Cell();
                    var index = InsertSharedStringItem(value, sharedStrings, sharedStringTable);
                    cell.CellValue = new CellValue(index);
                    cell.DataType = CellValues.SharedString;
                    break;
                }
                case CellType.Boolean:
                {
                    break;
                }
            }
            return cell;
        }

        /// <summary>
        /// Exports the given data series of a data model to an xlsx-file: its custom fields, its metadata and the
        /// descriptions of the series, then the series resampled to one common time axis, one column each.
        /// </summary>
        /// <param name="dataModel">The data model to export.</param>
        /// <param name="path">Folder of the file.</param>
        /// <param name="fileName">Name of the file, see <see cref="CheckFilename"/>.</param>
        /// <param name="descriptions">The data series to export.</param>
        /// <param name="customFields">Progress of the custom fields sheet.</param>
        /// <param name="metadata">Progress of the metadata and description sheets.</param>
        /// <param name="resampling">Progress of the resampling of the series.</param>
        /// <param name="data">Progress of the data sheet.</param>
        public static async Task WriteDataToFileAsync(BrameNiaDataModel dataModel, string path, string fileName, DataDescription[] descriptions, IProgress<double> customFields, IProgress<double> metadata, IProgress<double> resampling, IProgress<double> data)
        {
            var spreadSheet = new SpreadSheet(Path.Combine(path, fileName));
            try
            {
                spreadSheet.InsertListToNewSheet(dataModel.Process.CustomFields.ToList(), "CustomFields", null, customFields);

                spreadSheet.InsertObjectToNewSheet(new ExportMetaData(dataModel.Process, dataModel.Tool, dataModel.System, s => s), "Metadata");
                var descriptionRows = descriptions.Select(d => new { d.Description, d.UnitOfMeasurement, DataTypeId = d.DataTypeId?.ToString(), DataSeriesId = d.DataSeriesId?.ToString() }).ToList();
                spreadSheet.InsertListToNewSheet(descriptionRows, "Descriptions", null, metadata);

                // Load the series and resample them onto one time axis, starting at zero, with the shortest mean sample interval among them.
                var series = new List<List<KeyValuePair<TimeSpan, double>>>();
                foreach (var description in descriptions)
                {
                    var (_, values) = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(description);
                    series.Add(values.OrderBy(v => v.Key).ToList());
                }
                var filled = series.Where(s => s.Count > 1).ToList();
                var step = filled.Count > 0 ? filled.Min(s => (s[^1].Key - s[0].Key) / (s.Count - 1)) : TimeSpan.Zero;
                if (step <= TimeSpan.Zero)
                    step = TimeSpan.FromMilliseconds(1);
                var end = series.Where(s => s.Count > 0).Select(s => s[^1].Key).DefaultIfEmpty(TimeSpan.Zero).Max();
                int rows = (int)(end / step) + 1;

                var columns = new double?[series.Count][];
                for (int c = 0; c < series.Count; c++)
                {
                    columns[c] = Resample(series[c], step, rows);
                    resampling?.Report((c + 1) / (double)series.Count);
                }
                resampling?.Report(1);

                var headers = new List<string> { "TotalSeconds" };
                headers.AddRange(descriptions.Select(d => d.Description ?? d.DataTypeId?.ToString() ?? string.Empty));
                var worksheet = spreadSheet.AddNewWorksheet("Data", headers);
                if (worksheet != null)
                {
                    var row = new double?[series.Count + 1];
                    int lastProgress = 0;
                    for (int r = 0; r < rows; r++)
                    {
                        row[0] = (step * r).TotalSeconds;
                        for (int c = 0; c < series.Count; c++)
                            row[c + 1] = columns[c][r];
                        spreadSheet.AddRowToSheet(worksheet.SheetData, worksheet.NextRow++, row);

                        int progressCount = (int)(100 * ((r + 1) / (double)rows));
                        if (progressCount != lastProgress)
                        {
                            data?.Report((r + 1) / (double)rows);
                            lastProgress = progressCount;
                        }
                    }
                    worksheet.Worksheet.Append(worksheet.SheetData);
                    worksheet.WorksheetPart.Worksheet = worksheet.Worksheet;
                }
                data?.Report(1);
            }
            finally
            {
                spreadSheet.Close();
            }
        }

        /// <summary>
        /// Linear interpolation of a time ordered series at the times step * i, i &lt; count; null outside the series.
        /// </summary>
        private static double?[] Resample(List<KeyValuePair<TimeSpan, double>> series, TimeSpan step, int count)
        {
            var values = new double?[count];
            int index = 0;
            for (int i = 0; i < count && series.Count > 0; i++)
            {
                var time = step * i;
                if (time < series[0].Key || time > series[^1].Key)
                    continue;
                while (series[index + 1 < series.Count ? index + 1 : index].Key < time)
                    index++;
                var (t0, v0) = (series[index].Key, series[index].Value);
                if (t0 >= time || index + 1 >= series.Count)
                {
                    values[i] = v0;
                    continue;
                }
                var (t1, v1) = (series[index + 1].Key, series[index + 1].Value);
                values[i] = v0 + (v1 - v0) * ((time - t0) / (t1 - t0));
            }
            return values;
        }

        /// <summary>
        /// Checks that no other file with the same name exists. If one exists, remove it.
        /// </summary>
        /// <param name="path">Folder path for where the file will be placed.</param>
        /// <param name="filename">Proposed filename.</param>
        /// <returns>If deleteing old file without getting an error, returns true. False if it failed to delete old file.</returns>
        public static bool CheckFilename(string path, ref string filename)
        {
            string extension = "xlsx";
            string fileNamePattern = "{0}_{1:00}.{2}";

            var fileName = "";
            for (int i = 0; i < 100; i++)
            {
                fileName = string.Format(fileNamePattern, filename, i, extension);
                if (!File.Exists(Path.Combine(path, fileName)))
                    break;

                try
                {
                    File.Delete(Path.Combine(path, fileName));
                }
                catch (Exception e)
                {
                    if (i == 99)
                    {
                        if (Log.CheckLogLevel(LogLevel.Error))
                            Log.Write(LogLevel.Error, "MachineLog Export failed: " + e.Message);
                        return false;
                    }
                    else
                        continue;
                }
                break;
            }

            filename = fileName;

            return true;
        }
    }

    /// <summary>
    /// Attributes for marking properties in a class to not export into an excel file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class SheetMLNoExportAttribute : Attribute
    {
        /// <summary>
        /// Null constructor.
        /// </summary>
        public SheetMLNoExportAttribute() {}
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class FixedPointFormatAttribute : Attribute
    {
        public string Format { get; }

        public FixedPointFormatAttribute(string format)
        {
            this.Format = format;
        }
    }
}
