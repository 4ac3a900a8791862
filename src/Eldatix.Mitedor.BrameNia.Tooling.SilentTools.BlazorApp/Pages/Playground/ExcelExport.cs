/*
 * Writes a data model's contents to a spreadsheet file in the "tmp" folder under the storage base
 * path, and finds repeated value blocks in series of one fixed data type. The export adds a
 * metadata sheet and, if present, a custom fields sheet. It then adds one sheet per statistics or
 * processed series and one per clock series. Raw series are grouped by their first source device
 * and written either as a spreadsheet sheet (modes 1 and 3) or as a tab-separated file (mode 2). A
 * single progress notification is sized by the description count, and the shared index progInd
 * must advance in step with the order in which descriptions are exported.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using OpenXml = DocumentFormat.OpenXml.Spreadsheet;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.Common.Localization;
using System;
using System.Globalization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using Eldatix.Mitedor.Common;


#pragma warning disable IDE0060 // Remove unused parameter
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground
{
	internal static class ExcelExport
    {
		public static async Task ExportExcelAsync(object sender, BrameNiaDataModel dataModel, int rawDataExportMode, IStoragePathProvider storagePathProvider, ILocalizer r, INotificationService notificationService, bool useRawTimestamps = false)
	    {
			// Any positive mode exports raw data; zero or a negative mode leaves the raw list
			// empty, so the raw section is skipped.
			bool includeRaw = rawDataExportMode > 0;
		                    
		    if(dataModel == null)
			{
				return;
			}

			// If ShortFileName is null and CreationTime is null too, the interpolation yields just
			// "BrameNia_".
			var fileName = dataModel.ShortFileName ?? $"BrameNia_{dataModel.CreationTime?.ToString("yyyyMMdd-HHmmss")}";

			string sanitizedFilename = fileName;
			string tmpPath = storagePathProvider.GetFolderPath(storagePathProvider.BasePath, "tmp");

			// The ref parameter lets CheckFilename replace the name; a false result aborts before
			// any spreadsheet is created.
			if (!SheetML.CheckFilename(tmpPath, ref sanitizedFilename))
			{
				return;
			}
			string dataFile = Path.Combine(tmpPath, sanitizedFilename);
			var spreadsheet = new SpreadSheet(dataFile);

			var descriptionsRaw = includeRaw ? dataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Raw).ToList() : new List<DataDescription>();
			var descriptionsFeature = dataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Statistics).ToList();
			var descriptionsCalculation = dataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Processed).ToList();
			var descriptionsClock = dataModel.DataDescriptions.Where(d => d.Classification == DataClassification.Clock).ToList();

			int numDescriptions = descriptionsFeature.Count + descriptionsRaw.Count + descriptionsCalculation.Count + descriptionsClock.Count;

			// The progress item count equals numDescriptions, so every later progresses[...] and
			// progressInfos[...] index must stay below it.
			var progressNotification = notificationService.NotifyProgress(sender, r["Common_Exporting"], string.Empty, NotificationPriority.Info, numDescriptions);
			var (notification, progresses, progressInfos) = progressNotification;

			// An identity string function is passed, so metadata text goes in unchanged.
			var exportMetaData = new ExportMetaData(dataModel.Process, dataModel.Tool, dataModel.System, 
				(string s) => { return s; });

			spreadsheet.InsertObjectToNewSheet<ExportMetaData>(exportMetaData, "Metadata");

			if(dataModel.Process.CustomFields.Count > 0)
			{
				spreadsheet.InsertListToNewSheet<KeyValuePair<string, string>>(dataModel.Process.CustomFields.ToList(), "CustomFields", new List<string>() { r["Key"], r["Value"] });
			}

			// Features and processed series use indexes 0..n-1, clock series follow, and raw
			// groups come last.
			int progInd = 0;
            //We loop through the features and calculate before rawdata
			foreach (DataDescription description in descriptionsFeature.Concat(descriptionsCalculation))
			{
				progressInfos[progInd].UpdateText(description.Description);

				// The raw path zips the time-convert and time-align series by position, stopping
				// at the shorter one. Each row holds the aligned milliseconds, the UTC time in
				// round-trip "o" format and the value; a null UTC result becomes DateTime's
				// default.
				if (useRawTimestamps)
				{
					var rawSeriesWithTimeConvert = await dataModel.GetRawDataSeriesWithTimeConvertByDataSeriesIdAsync<double>(description.DataSeriesId.Value);
					var rawSeriesWithTimeAlign = await dataModel.GetRawDataSeriesWithTimeAlignByDataSeriesIdAsync<double>(description.DataSeriesId.Value);
					var utcTimeFunction = await dataModel.GetCalculatedUtcTimeFunctionAsync(description.DataSeriesId.Value);

					var rawSeries = rawSeriesWithTimeConvert.Zip(rawSeriesWithTimeAlign, (timeConvert, timeAlign) => new { timeAlign.Key.TotalMilliseconds,
						UtcTime = utcTimeFunction(timeConvert.Key).GetValueOrDefault().ToString("o", CultureInfo.CurrentCulture), timeConvert.Value }).ToList();
					spreadsheet.InsertListToNewSheet(rawSeries, description.Description, null, progresses[progInd++]);
				}
				else
				{
					// The timestamp series is discarded; only the model's value pairs, keyed by
					// TimeSpan, are written as milliseconds and value.
					var (timestampSeries, dataToExport) = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(description);
					var timeSeries = dataToExport.Select(values => new { values.Key.TotalMilliseconds, values.Value }).ToList();
					spreadsheet.InsertListToNewSheet(timeSeries, description.Description, null, progresses[progInd++]);
				}
			}

			// These are declared outside the loops because the raw section below reuses the same
			// variables.
			var clockSeries = new List<List<double>>();
			var clockHeaders = new List<string> { "TotalSeconds" };

            //Clock data
            foreach(DataDescription description in descriptionsClock)
            {
				// The reset on every pass means each clock sheet holds only the TotalSeconds
				// column plus this one series.
				clockSeries = new List<List<double>>();
				clockHeaders = new List<string> { "TotalSeconds" };

				int firstClockDescriptionIndex = progInd;
				progressInfos[progInd++].UpdateText(description.Description);

				clockHeaders.Add(description.Description ?? "");

				var rawSeries = await dataModel.GetRawDataSeriesByDataSeriesIdAsync<double>(description.DataSeriesId ?? Guid.Empty);
				// The first list becomes the time column, taken from the same series' keys.
				if (clockSeries.Count == 0)
				{
					clockSeries.Add(rawSeries.Select(v => v.Key.TotalSeconds).ToList());
				}

				clockSeries.Add(rawSeries.Select(v => v.Value).ToList());
				var clockWorksheetInfo = spreadsheet.AddNewWorksheet(description.Description ?? "", clockHeaders);

				// A null worksheet skips output, but progInd has already advanced, so later
				// indexes stay aligned.
				if (clockWorksheetInfo == null) continue;

				var clockNextRowIndex = 0;
				var clockNumberLength = clockSeries.First().Count;
				var currentClockNumberValues = new List<double>();

				// The time column sets the row count; here a shorter value list leaves its cell
				// out instead of padding it.
				foreach (var number in clockSeries.First())
				{
					currentClockNumberValues.Clear();

					foreach (var numberList in clockSeries)
					{
						if (numberList.Count > clockNextRowIndex)
						{
							currentClockNumberValues.Add(numberList[clockNextRowIndex]);
						}
					}

					spreadsheet.AddRowToSheet(clockWorksheetInfo.SheetData, clockWorksheetInfo.NextRow++,
						currentClockNumberValues.ToArray());
					clockNextRowIndex++;

					// For example, after 250 of 1000 rows each clock progress entry reports 0.25.
					var progressPercent = clockNextRowIndex / (double)clockNumberLength;
					for (int c = 0; c < clockSeries.Count - 1; c++)
					{
						progresses[firstClockDescriptionIndex + c].Report(progressPercent);
					}
				}

				// Rows go into SheetData first, and the sheet data is attached to the worksheet
				// only after all rows exist.
				clockWorksheetInfo.Worksheet.Append(clockWorksheetInfo.SheetData);
				clockWorksheetInfo.WorksheetPart.Worksheet = clockWorksheetInfo.Worksheet;
			}

			//We export descriptionsRaw grouped per sensor since they could have different lengths of raw data arrays. Since we cannot know that it is the same timestamp for these measurements
			//we export the raw timestamps instead of aligning as for features.
			if(includeRaw)
			{
				var sensorGroups = descriptionsRaw.GroupBy(d => d.ElectronicSourceDeviceIds[0]);

				foreach (var group in sensorGroups)
				{
					clockSeries = new List<List<double>>();
					clockHeaders = new List<string> { "TotalSeconds" };

					List<IEnumerable<KeyValuePair<TimeSpan, double>>> dataSeries = new List<IEnumerable<KeyValuePair<TimeSpan, double>>>();
					string sensorDataTypeId = null;

					// A local copy is used so that progInd itself moves only once, after the whole
					// group.
					var descIndex = progInd;
					foreach (DataDescription description in group)
					{
						progressInfos[descIndex++].UpdateText(description.Description);

						// Only the first description's data type names the group, and that name
						// appears in the TSV file name.
						if (sensorDataTypeId == null)
						{
							var rawDataTypeGuid = description.DataTypeId ?? System.Guid.Empty;
							sensorDataTypeId = SensorDataTypeIds.GetSensorDataTypeIdName(rawDataTypeGuid.ToString());
						}
					}

					foreach (DataDescription description in group)
					{
						// Mode 3 leaves out descriptions with this fixed data type id, while still
						// counting them in the group size for progInd.
						if (rawDataExportMode == 3 && description.DataTypeId == System.Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c")) continue;

						if(useRawTimestamps)
						{
							// Series that come back null are dropped together with their header,
							// so headers and columns stay paired.
							var series = await dataModel.GetRawDataSeriesByDataSeriesIdAsync<double>((Guid)description.DataSeriesId);

							if(series != null)
							{
								dataSeries.Add(series);
								clockHeaders.Add(description.Description ?? "");
							}
						}
						else
						{
							var (timestampSeries, dataToExport) = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(description);
							dataSeries.Add(dataToExport);
							clockHeaders.Add(description.Description ?? "");
						}
					}

					// If every description was skipped or null, nothing is written for this group.
					if (dataSeries.Count == 0)
						continue;

					//Find the shortest timescale
					var highestFirstTimestamp = dataSeries.Max(s => s.First().Key);

					// Example: series starting at 0.10 s and 0.12 s both drop their points before
					// 0.12 s, so every column starts at the latest common first timestamp.
					foreach (var series in dataSeries)
					{
						//Let's make sure the lists are as close in time as possible and count. They represent the raw arrays per sensor, so no gap in timestamps, but the first
						//part can differ in time. Clip it at the shortest of the first timelines at the lowest first timestamp.
						if (clockSeries.Count == 0)
						{
							// Only the first series supplies the TotalSeconds column.
							clockSeries.Add(series.SkipWhile(kv => kv.Key < highestFirstTimestamp).Select(v => v.Key.TotalSeconds).ToList());
						}

						clockSeries.Add(series.SkipWhile(kv => kv.Key < highestFirstTimestamp).Select(v => v.Value).ToList());
					}

					string sensorTypeDescription = "Rawdata";

					if (rawDataExportMode == 1 || rawDataExportMode == 3)
					{
						var clockWorksheetInfo = spreadsheet.AddNewWorksheet(sensorTypeDescription, clockHeaders);

						if (clockWorksheetInfo != null)
						{
							var clockNextRowIndex = 0;
							var clockNumberLength = clockSeries.First().Count;
							var currentClockNumberValues = new List<double>();

							var progIndRaw = progInd;

							foreach (var number in clockSeries.First())
							{
								currentClockNumberValues.Clear();

								for (var i = 0; i < clockSeries.Count; i++)
								{
									// ElementAtOrDefault pads a shorter column with 0.0, so every
									// row has one cell per header.
									currentClockNumberValues.Add(clockSeries[i].ElementAtOrDefault(clockNextRowIndex));

									// i > 0 skips the time column; column i maps to progress entry
									// progIndRaw + i - 1, and reports fire on rows 0, 100, 200 and
									// so on.
									if (i > 0 && clockNextRowIndex % 100 == 0)
									{
										//Note the hardcode 100 to allow for progress report only every 100 iteration to save performance
										progresses[progIndRaw + i - 1].Report(clockNextRowIndex / (double)clockNumberLength);
									}
								}

								clockNextRowIndex++;
								spreadsheet.AddRowToSheet(clockWorksheetInfo.SheetData, clockWorksheetInfo.NextRow++,
														currentClockNumberValues.ToArray());
							}

							clockWorksheetInfo.Worksheet.Append(clockWorksheetInfo.SheetData);
							clockWorksheetInfo.WorksheetPart.Worksheet = clockWorksheetInfo.Worksheet;
						}
					}
					else if (rawDataExportMode == 2)
					{
						StringBuilder sb = new StringBuilder();

						var clockNextRowIndex = 0;
						var clockNumberLength = clockSeries.First().Count;
						var currentClockNumberValues = new List<double>();

						var progIndRaw = progInd;

						// The TSV file is written next to the spreadsheet, named from the
						// spreadsheet's base name, the sensor type name and the device id key.
						var filenameRawSpecifier = Path.GetFileNameWithoutExtension(sanitizedFilename) + "_" + sensorDataTypeId + "_" + group.Key + ".tsv";
						foreach (var number in clockSeries.First())
						{
							currentClockNumberValues.Clear();

							for (var i = 0; i < clockSeries.Count; i++)
							{
								currentClockNumberValues.Add(clockSeries[i].ElementAtOrDefault(clockNextRowIndex));

								if (i > 0 && clockNextRowIndex % 100 == 0)
								{
									//Note the hardcode 100 to allow for progress report only every 100 iteration to save performance
									progresses[progIndRaw + i - 1].Report(clockNextRowIndex / (double)clockNumberLength);
								}
							}

							clockNextRowIndex++;

							// Invariant culture keeps a dot as the decimal separator whatever the
							// current culture is.
							sb.AppendLine(string.Join('\t', currentClockNumberValues.Select(d => d.ToString(CultureInfo.InvariantCulture))));
						}

						File.WriteAllText(Path.Combine(tmpPath, filenameRawSpecifier), sb.ToString());
					}

					// The full group size is added, including descriptions skipped in mode 3.
					progInd = progInd + group.Count();
				}
			}

			// The spreadsheet is closed before the notification, after all sheets have been added.
			spreadsheet.Close();
			notification.Close();

#pragma warning restore IDE0060 //Remove unused parameter
		}

		/// <summary>
		/// Loads every series of one fixed data type, aligns them to a common start and records
		/// positions where a block of BufferSize values is immediately repeated in every series.
		/// Consecutive repeats are then merged into (start time, count) ranges.
		/// </summary>
		public static async Task FindRepeatsFromAccelerometer(BrameNiaDataModel dataModel)
		{
			if (dataModel == null)
			{
				return;
			}

			var accData = dataModel.DataDescriptions.Where(d => d.DataTypeId == System.Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c")).ToList();

			List<int> repeatStarts;

			List<double> timeSeries;
			List<(TimeSpan, int)> repeatRanges;

			int workingRepeatCount;

			// The block length comes from the first matching description; with no matches or a
			// zero size the method returns before loading data.
			var bufferSize = accData.FirstOrDefault()?.BufferSize ?? 0;

			if (bufferSize == 0) return;

			List<IEnumerable<KeyValuePair<TimeSpan, double>>> dataSeries = new List<IEnumerable<KeyValuePair<TimeSpan, double>>>();
			List<IEnumerable<KeyValuePair<TimeSpan, double>>> alignedSeries = new List<IEnumerable<KeyValuePair<TimeSpan, double>>>();

			foreach (var description in accData)
			{
				var (timestampSeries, dataToExport) = await dataModel.GetDataSeriesValuesByDataDescriptionAsync(description);
				dataSeries.Add(dataToExport);
			}

			if (dataSeries.Count == 0) return;

			// Same alignment as in the raw export: each series drops its points before the latest
			// first timestamp.
			var highestFirstTimestamp = dataSeries.Max(s => s.First().Key);

			foreach (var series in dataSeries)
			{
				alignedSeries.Add(series.SkipWhile(kv => kv.Key < highestFirstTimestamp).ToList());
			}

			repeatStarts = new List<int>();
			// The first aligned series is the reference in which candidates are searched.
			timeSeries = alignedSeries.FirstOrDefault()?.Select(kv => kv.Value)?.ToList();

			if (timeSeries != null)
			{
				// Example with bufferSize 4: if values [i, i+4) equal [i+4, i+8), i is recorded
				// and the loop resumes at i+4, so recorded starts never overlap.
				for (int i = 0; i < timeSeries.Count - bufferSize; i++)
				{
					if (timeSeries.Skip(i).Take(bufferSize).SequenceEqual(timeSeries.Skip(i + bufferSize).Take(bufferSize)))
					{
						repeatStarts.Add(i);
						i = i + bufferSize - 1; 
					}
				}
			}

			// The loop runs over a copy because matches that fail in any other series are removed
			// from repeatStarts during the loop.
			foreach(var repeatStart in repeatStarts.ToList())
			{
				foreach(var series in alignedSeries.Skip(1))
				{
					var forwardRepeat = series.Skip(repeatStart).Take(bufferSize).Select(kv => kv.Value);
					var repeat = series.Skip(repeatStart + bufferSize).Take(bufferSize).Select(kv => kv.Value);

					if (!forwardRepeat.SequenceEqual(repeat))
					{
						repeatStarts.Remove(repeatStart);
					}
				}
			}

			repeatRanges = new List<(TimeSpan, int)>();

			int currentEnd = -1;
			workingRepeatCount = 1;

			foreach (var repeat in repeatStarts)
			{
				// Example with bufferSize 4 and starts 10, 14, 18: 10 opens a range at count 1
				// with currentEnd 10. 14 equals 10 + 4×1, so the count becomes 2, and 18 equals 10
				// + 4×2, giving a count of 3.
				if (repeatRanges.Count > 0 && repeat == (currentEnd + bufferSize*workingRepeatCount))
				{
					var (start2, count) = repeatRanges.Last();
					workingRepeatCount = count + 1;
					repeatRanges[repeatRanges.Count - 1] = (start2, workingRepeatCount);
				}
				else
				{
					// The start is stored as the reference series' timestamp at that index, not as
					// the index itself.
					var start = alignedSeries.First().ElementAtOrDefault(repeat).Key;
					repeatRanges.Add((start, 1));
					currentEnd = repeat;
					workingRepeatCount = 1;
				}
			}
		}
	}
}
#pragma warning restore IDE0060 // Remove unused parameter
