/*
 * Bundles an OpenXML worksheet, its part and its sheet data with a settable row cursor, NextRow,
 * which starts at 1 because spreadsheet rows are numbered from one.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class MLWorksheet
{
	public uint NextRow { get; set; } = 1u;


	public Worksheet Worksheet { get; }

	public WorksheetPart WorksheetPart { get; }

	public SheetData SheetData { get; }

	public MLWorksheet(Worksheet worksheet, WorksheetPart worksheetPart, SheetData sheetData)
	{
		Worksheet = worksheet;
		WorksheetPart = worksheetPart;
		SheetData = sheetData;
	}
}
