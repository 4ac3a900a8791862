/*
 * Builds a three-axis accelerometer source from a recorded data model. The static factory selects
 * the accelerometer data descriptions, reads calibration from the electronics blob and queues
 * asynchronous loads of each channel's series in sensor-index order. ProcessAsync must run after
 * the factory succeeds. It awaits those loads, aligns the channels to a common start time, then
 * feeds samples in lockstep into three raw sources. Each raw value passes through its channel's
 * offset subtraction into the X, Y and Z linear combinations, and each of these takes all three
 * corrected channels, so the calibration constants can mix axes.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Extensions;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Tooling;
using Eldatix.Mitedor.BrameNia.Electronics;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.CutFilePlayground;

public class CutFileAccelerometerSource : IAccelerometerSource
{
	private readonly LinearCombination xSource;
	private readonly SubtractConstant xOffset;
	private readonly LinearCombination ySource;
	private readonly SubtractConstant yOffset;
	private readonly LinearCombination zSource;
	private readonly SubtractConstant zOffset;

	/// <summary>
	/// One pending load per accelerometer data description, in sensor-index order; null until the
	/// factory sets it, and ProcessAsync then treats it as empty.
	/// </summary>
	private List<Task<(Guid ChannelId, IEnumerable<KeyValuePair<TimeSpan, double>> values)>>? rawValues;
	private readonly DataSource<double>[] rawSources;
	/// <summary>
	/// Sample counts parallel to rawValues, used to work out how many aligned samples remain after
	/// the start-time catch-up.
	/// </summary>
	private List<int>? numberOfSamples;
	private string? cutFileName;

	public ISingleDataSource<double> X => xSource;
	public ISingleDataSource<double> Y => ySource;
	public ISingleDataSource<double> Z => zSource;
	public double SampleRate { get; private set; }
	public int BufferSize { get; private set; }
	public int[] NumberOfAccelerometerSensorChannels { get; private set; }

	public CutFileAccelerometerSource()
	{
		// Channel i of the loaded series is pushed into rawSources[i], so the order here fixes
		// which raw channel feeds which offset.
		rawSources = [new(), new(), new()];
		xOffset = new(rawSources[0], 0);
		yOffset = new(rawSources[1], 0);
		zOffset = new(rawSources[2], 0);
		// Each axis starts with four zero constants over all three offset channels; the factory
		// replaces them with four calibrated values per axis.
		xSource = new([0, 0, 0, 0], true, xOffset, yOffset, zOffset);
		ySource = new([0, 0, 0, 0], true, xOffset, yOffset, zOffset);
		zSource = new([0, 0, 0, 0], true, xOffset, yOffset, zOffset);
	}

	/// <summary>
	/// The index is ignored; every sensor index yields the same three outputs.
	/// </summary>
	public ISingleDataSource<double> GetXFromSensorIndex(int index) => X;
	public ISingleDataSource<double> GetYFromSensorIndex(int index) => Y;
	public ISingleDataSource<double> GetZFromSensorIndex(int index) => Z;

	public async Task ProcessAsync(IProgress<double>? progress = null)
	{
		try
		{
			// Await all data series
			var tasks = rawValues ?? [];
			var results = await Task.WhenAll(tasks);

			if (results is null || results.Length == 0)
			{
				return;
			}

			// Find latest start time among all channels (first item in each series)
			var latestStartTime = results.Select(r => r.values.First()).Select(kv => kv.Key).Max();

			// Create enumerators for each series and advance them to catch up with the latest start time
			var enumerators = results.Select(r => r.values.GetEnumerator()).ToList();
			var currentSampleIndex = new int[enumerators.Count];

			// Each loop stops on the first item at or after the latest start, leaving Current
			// there; the counter records how many earlier items were skipped. With a 1 ms period,
			// series starting at 10, 11 and 12 ms skip 2, 1 and 0 items.
			for (int i = 0; i < enumerators.Count; i++)
			{
				var e = enumerators[i];
				while (e.MoveNext() && e.Current.Key < latestStartTime)
				{
					currentSampleIndex[i]++;
				}
			}

			// Smallest remaining count across channels. Example: counts 100, 98 and 99 with skips
			// 2, 0 and 1 give 98. A null count list gives 0.
			var totalSamples = numberOfSamples?.Select((n, i) => n - currentSampleIndex[i]).Min() ?? 0;
			var processedSamples = 0;
			// Kept at least 1 so the modulo below never divides by zero. 98 samples give 1 (report
			// every sample), and 1000 give 10.
			var reportThreshold = Math.Max(1, totalSamples / 100); // Report every 1%

			// A do-while is used because every enumerator already sits on its first aligned item.
			// The loop ends as soon as any series runs out.
			do
			{
				for (int i = 0; i < rawSources.Length; i++)
				{
					var e = enumerators[i];
					rawSources[i].AddData(e.Current.Value, e.Current.Key.Ticks); // Since we computed the timestamp of the first items, there will be an accompanying value for each series
					currentSampleIndex[i]++;
				}
				// Post-increment reports at 0, threshold, 2×threshold and so on, each time with
				// the already incremented count.
				if (processedSamples++ % reportThreshold == 0)
				{
					progress?.Report((double)processedSamples / totalSamples);
				}
			}
			while (enumerators.All(e => e.MoveNext()));
			progress?.Report(1);
		}
		catch (Exception e)
		{
			// Failures are only logged, so the returned task still completes normally and callers
			// see at most partial data.
			if(Log.CheckLogLevel(LogLevel.Error))
			{
				Log.Write(LogLevel.Error, "Could not parse cut file: {0}", cutFileName);
				Log.Write(LogLevel.Error, "EXCEPTION: {0}", e.Message);
				Log.Write(LogLevel.Error, "STACKTRACE: {0}", e.StackTrace);
			}
		}
	}

	/// <summary>
	/// On false the out values may be null or may already hold a partly built source, so callers
	/// should rely on the return value.
	/// </summary>
	public static bool TryCreateFromDataModel(BrameNiaDataModel dataModel, out CutFileAccelerometerSource? cutFileAccelerometerSource, out AccelerometerAppSettings? accelerometerAppSettings)
	{
		cutFileAccelerometerSource = null;
		accelerometerAppSettings = null;

		var accelDataDescriptions = dataModel.DataDescriptions.Where(dd => dd.DataTypeId == Guid.Parse("f5781a80-5bbc-44cb-9c0a-cfec193d827c")).ToList(); // accelerometers.
		var electronicSourceIds = accelDataDescriptions.SelectMany(dd => dd.ElectronicSourceDeviceIds ?? []).Distinct().ToList();
		// Zero or several distinct source devices across the accelerometer descriptions both
		// return false.
		if(electronicSourceIds.Count != 1) // it is assumed that there is only one electronic source device for accelerometer data.
		{
			return false;
		}

		cutFileAccelerometerSource = new()
		{
			cutFileName = dataModel.ShortFileName,
		};
		var electronicSourceId = electronicSourceIds[0];
		// If the id, device metadata, blob or calibration list is missing, the source is still
		// returned, with the zero constants and zero offsets set in the constructor.
		if(electronicSourceId is not null)
		{
			var electronicMetadata = dataModel.Tool.Electronics.FirstOrDefault(e => e.DeviceId == electronicSourceId);
			if(electronicMetadata is not null)
			{
				var blob = electronicMetadata.Blob;
				if(blob is not null)
				{
					accelerometerAppSettings = blob.GetAccelerometerAppSettings();
					if(accelerometerAppSettings is null)
					{
						return false;
					}
					if(blob.Calibration is not null && blob.Calibration.Count > 0)
					{
						var accelCal = blob
							.Calibration
							.Where(cs => cs.CalibrationSensorTypeId == 0 && cs.CalibrationTypeId == 1).FirstOrDefault();
						// Without a rotation calibration entry, three zero angles are used.
						var orientationArray = accelCal is null ? new double[3] : accelCal.Calibration.ToArray(); // User rotation of accelerometer

						// The raw calibration must hold at least 15 values: the first 12 are
						// rotated into the axis constants and values 12 to 14 are offsets.
						var intRawCal = blob.Calibration
							.Where(cs => cs.CalibrationSensorTypeId == 0 && cs.CalibrationTypeId == 0).FirstOrDefault()?.Calibration; // accelerometer raw calibration
						if(intRawCal is null)
						{
							return false;
						}

						var synthCal = CalibrationHelper.RotateMatrix(intRawCal.GetRange(0, 12).ToArray(), 3,
							orientationArray[0], orientationArray[1], orientationArray[2]);

						// The 12 rotated values are split into three rows of four, one row per
						// output axis.
						var xCal = synthCal.SubArray(0, 4);
						var yCal = synthCal.SubArray(4, 4);
						var zCal = synthCal.SubArray(8, 4);

						cutFileAccelerometerSource.xSource.TrySetConstants(xCal);
						cutFileAccelerometerSource.ySource.TrySetConstants(yCal);
						cutFileAccelerometerSource.zSource.TrySetConstants(zCal);

						// Offsets come from the unrotated raw calibration and are subtracted per
						// raw channel before the axes are combined.
						cutFileAccelerometerSource.xOffset.Constant = intRawCal[12];
						cutFileAccelerometerSource.yOffset.Constant = intRawCal[13];
						cutFileAccelerometerSource.zOffset.Constant = intRawCal[14];
					}
				}
			}
		}

		cutFileAccelerometerSource.rawValues = new(accelDataDescriptions.Count);
		cutFileAccelerometerSource.numberOfSamples = new(accelDataDescriptions.Count);

		var bufferSizes = accelDataDescriptions.Select(dd => dd.BufferSize).Distinct().ToList();
		var samplePeriods = accelDataDescriptions.Select(dd => dd.SamplePeriod).Distinct().ToList();

		// All descriptions must share one buffer size and one sample period.
		if (bufferSizes.Count != 1 || samplePeriods.Count != 1)
		{
			return false;
		}

		cutFileAccelerometerSource.BufferSize = bufferSizes[0].GetValueOrDefault();
		// Example: a period of 0.001 s gives a SampleRate of 1000.
		cutFileAccelerometerSource.SampleRate = 1 / (samplePeriods[0]?.TotalSeconds ?? 0);

		// Ordering by SensorIndex keeps series i, its sample count and rawSources[i] aligned. The
		// loads start here but are only awaited in ProcessAsync.
		foreach(var dd in accelDataDescriptions.OrderBy(dd => dd.SensorIndex))
		{
			cutFileAccelerometerSource.rawValues.Add(dataModel.GetDataSeriesValuesByDataDescriptionAsync(dd));
			cutFileAccelerometerSource.numberOfSamples.Add(dd.NumberOfSamples.GetValueOrDefault());
		}

		return true;
	}
}
