/*
 * Backs a streaming-settings page for a Jalvono sensor, holding fuel gauge, environment,
 * accelerometer and strain gauge options plus one channel model per strain gauge channel.
 * SetToDefault or CopySettingsFromSensor must run first, because both rebuild the channel
 * dictionary that the sample-rate property and SaveAsync index into. Loading reads the sensor's
 * StartStreamParameters and takes defaults for any missing section or field. SaveAsync writes the
 * edited values into that same object in place, creating missing sections, then passes it to
 * SaveStartStreamParametersAsync.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono;
public class StreamingParametersJalvonoModel
{
    /// <summary>
    /// Keyed by channel index from 0 upward, matching positions in the ChannelSettings arrays;
    /// entry 0 also drives StrainGaugeSampleRate and common-mode saving.
    /// </summary>
    public Dictionary<int, JalvonoStrainGaugeChannelModel> StrainGaugeChannelSettings { get; } = new Dictionary<int, JalvonoStrainGaugeChannelModel>();

    public bool IsFuelGaugeEnabled { get; set; }

    public bool IsEnvironmentEnabled { get; set; }
    public int EnvironmentSamplesInAverage { get; set; }

    public bool IsAcceleromenterEnabled { get; set; }
    public int AccelerometerBufferSize { get; set; }
    public byte AccelerometerOutputRateByte { get; set; }
    /// <summary>
    /// Choices offered for AccelerometerOutputRateByte; each value is a raw code stored unchanged
    /// in DataOutputRateByte.
    /// </summary>
    public IReadOnlyList<byte> AccelerometerDataOutputRates { get; }  =
    [
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10
    ];
    public byte AccelerometerHighPassFilter { get; set; }
    public int AccelerometerGRange { get; set; }
    public IReadOnlyList<int> AccelerometerGRanges { get; } = [ 10, 20, 40 ];

    public bool IsStrainGaugeEnabled { get; set; }
    public int StrainGaugeBufferSize { get; set; }
    public Ad7124PowerMode StrainGaugePowerMode { get; set; }
    public int StrainGaugeExponentialMovingAverage { get; set; }
    /// <summary>
    /// Recomputed on every read from the power mode and from channel 0's Fs and filter type;
    /// reading it while the dictionary has no key 0 throws KeyNotFoundException.
    /// </summary>
    public double StrainGaugeSampleRate => Ad7124StartupParameters.CalculateSampleRate(StrainGaugePowerMode, (ushort)StrainGaugeChannelSettings[0].Fs, StrainGaugeChannelSettings[0].FilterType);

    public void SetToDefault()
    {
        // Reads the Default values directly with .Value, whereas CopySettingsFromSensor uses them
        // only as fallbacks.
        IsFuelGaugeEnabled = FuelGaugeStartupParameters.Default.IsEnabled.Value;
        IsEnvironmentEnabled = EnvironmentStartupParameters.Default.IsEnabled.Value;
        EnvironmentSamplesInAverage = EnvironmentStartupParameters.Default.SamplesInAverage.Value;
        IsAcceleromenterEnabled = AccelerometerStartupParameters.Default.IsEnabled.Value;
        AccelerometerBufferSize = AccelerometerStartupParameters.Default.BufferSize.Value;
        AccelerometerHighPassFilter = AccelerometerStartupParameters.Default.HighPassFilter.Value;
        AccelerometerOutputRateByte = AccelerometerStartupParameters.Default.DataOutputRateByte.Value;
        AccelerometerGRange = AccelerometerStartupParameters.Default.GRange;
        IsStrainGaugeEnabled = Ad7124StartupParameters.Default.IsEnabled.Value;
        StrainGaugeBufferSize = Ad7124StartupParameters.Default.BufferSize.Value;
        StrainGaugePowerMode = Ad7124StartupParameters.Default.PowerMode.Value;
        StrainGaugeExponentialMovingAverage = Ad7124StartupParameters.Default.ExponentialMovingAverage.Value;

        // Cleared before refilling so that no channels from an earlier load remain when the
        // default array is shorter.
        StrainGaugeChannelSettings.Clear();
        for (int i = 0; i < Ad7124StartupParameters.Default.ChannelSettings.Length; i++)
        {
            StrainGaugeChannelSettings[i] = new();
            StrainGaugeChannelSettings[i].CopySettingsFrom(Ad7124StartupParameters.Default.ChannelSettings[i]);
        }
    }

    public void CopySettingsFromSensor(JalvonoSensor jalvono)
    {
        // Each value comes from the sensor's section when both the section and the field are set;
        // a null section or a null field falls back to the matching Default value.
        IsFuelGaugeEnabled = jalvono.StartStreamParameters.FuelGaugeParameters?.IsEnabled ?? FuelGaugeStartupParameters.Default.IsEnabled!.Value;

        IsEnvironmentEnabled = jalvono.StartStreamParameters.EnvironmentParameters?.IsEnabled ?? EnvironmentStartupParameters.Default.IsEnabled!.Value;
        EnvironmentSamplesInAverage = jalvono.StartStreamParameters.EnvironmentParameters?.SamplesInAverage ?? EnvironmentStartupParameters.Default.SamplesInAverage!.Value;

        IsAcceleromenterEnabled = jalvono.StartStreamParameters.AccelerometerParameters?.IsEnabled ?? AccelerometerStartupParameters.Default.IsEnabled!.Value;
        AccelerometerBufferSize = jalvono.StartStreamParameters.AccelerometerParameters?.BufferSize ?? AccelerometerStartupParameters.Default.BufferSize!.Value;
        AccelerometerHighPassFilter = jalvono.StartStreamParameters.AccelerometerParameters?.HighPassFilter ?? AccelerometerStartupParameters.Default.HighPassFilter!.Value;
        AccelerometerOutputRateByte = jalvono.StartStreamParameters.AccelerometerParameters?.DataOutputRateByte ?? AccelerometerStartupParameters.Default.DataOutputRateByte!.Value;
        AccelerometerGRange = jalvono.StartStreamParameters.AccelerometerParameters?.GRange ?? AccelerometerStartupParameters.Default.GRange;

        IsStrainGaugeEnabled = jalvono.StartStreamParameters.StrainGaugeParameters?.IsEnabled ?? Ad7124StartupParameters.Default.IsEnabled!.Value;
        StrainGaugeBufferSize = jalvono.StartStreamParameters.StrainGaugeParameters?.BufferSize ?? Ad7124StartupParameters.Default.BufferSize!.Value;
        StrainGaugePowerMode = jalvono.StartStreamParameters.StrainGaugeParameters?.PowerMode ?? Ad7124StartupParameters.Default.PowerMode!.Value;
        StrainGaugeExponentialMovingAverage = jalvono.StartStreamParameters.StrainGaugeParameters?.ExponentialMovingAverage ?? Ad7124StartupParameters.Default.ExponentialMovingAverage!.Value;

        StrainGaugeChannelSettings.Clear();
        // The channel count follows the sensor's ChannelSettings array when it is present,
        // otherwise the default array's length.
        for (int i = 0; i < (jalvono.StartStreamParameters.StrainGaugeParameters?.ChannelSettings?.Length ?? Ad7124StartupParameters.Default.ChannelSettings.Length); i++)
        {
            StrainGaugeChannelSettings[i] = new JalvonoStrainGaugeChannelModel();
            // A null element in the sensor's array falls back to the default channel at the same
            // index.
            StrainGaugeChannelSettings[i].CopySettingsFrom(jalvono.StartStreamParameters.StrainGaugeParameters?.ChannelSettings?[i] ?? Ad7124StartupParameters.Default.ChannelSettings[i]);
        }
    }

    public async Task SaveAsync(JalvonoSensor jalvono, bool isCommonStrainGaugeChannelSettings)
    {
        // Missing sections are created empty so the assignments below can write into them.
        if (jalvono.StartStreamParameters.FuelGaugeParameters == null)
        {
            jalvono.StartStreamParameters.FuelGaugeParameters = new();
        }
        jalvono.StartStreamParameters.FuelGaugeParameters.IsEnabled = IsFuelGaugeEnabled;

        if (jalvono.StartStreamParameters.EnvironmentParameters == null)
        {
            jalvono.StartStreamParameters.EnvironmentParameters = new();
        }
        jalvono.StartStreamParameters.EnvironmentParameters.IsEnabled = IsEnvironmentEnabled;
        // These casts narrow without a range check; in the default unchecked context an
        // EnvironmentSamplesInAverage of 300 would be stored as 44.
        jalvono.StartStreamParameters.EnvironmentParameters.SamplesInAverage = (byte)EnvironmentSamplesInAverage;

        if (jalvono.StartStreamParameters.AccelerometerParameters == null)
        {
            jalvono.StartStreamParameters.AccelerometerParameters = new();
        }
        jalvono.StartStreamParameters.AccelerometerParameters.IsEnabled = IsAcceleromenterEnabled;
        jalvono.StartStreamParameters.AccelerometerParameters.GRange = AccelerometerGRange;
        jalvono.StartStreamParameters.AccelerometerParameters.BufferSize = (ushort)AccelerometerBufferSize;
        jalvono.StartStreamParameters.AccelerometerParameters.HighPassFilter = AccelerometerHighPassFilter;
        jalvono.StartStreamParameters.AccelerometerParameters.DataOutputRateByte = AccelerometerOutputRateByte;

        if (jalvono.StartStreamParameters.StrainGaugeParameters == null)
        {
            jalvono.StartStreamParameters.StrainGaugeParameters = new();
        }
        jalvono.StartStreamParameters.StrainGaugeParameters.IsEnabled = IsStrainGaugeEnabled;
        jalvono.StartStreamParameters.StrainGaugeParameters.BufferSize = (ushort)StrainGaugeBufferSize;
        jalvono.StartStreamParameters.StrainGaugeParameters.PowerMode = StrainGaugePowerMode;
        jalvono.StartStreamParameters.StrainGaugeParameters.ExponentialMovingAverage = (ushort)StrainGaugeExponentialMovingAverage;

        // A new array is sized to the dictionary count, but an existing array keeps its length, so
        // the loops below run over the sensor's channel count rather than the dictionary's.
        if (jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings == null)
        {
            jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings = new Ad7124ChannelSettings[StrainGaugeChannelSettings.Count];
            for (int i = 0; i < jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings.Length; i++)
            {
                jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings[i] = new Ad7124ChannelSettings();
            }
        }

        // Common mode copies channel 0's settings into every slot, so edits made to the other
        // channel models are not written.
        if (isCommonStrainGaugeChannelSettings)
        {
            for (int i = 0; i < jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings.Length; i++)
            {
                StrainGaugeChannelSettings[0].CopySettingsTo(jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings[i]);
            }
        }
        else
        {
            // Per-channel mode needs a dictionary key for every index of the array; a missing key
            // throws KeyNotFoundException.
            for (int i = 0; i < jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings.Length; i++)
            {
                StrainGaugeChannelSettings[i].CopySettingsTo(jalvono.StartStreamParameters.StrainGaugeParameters.ChannelSettings[i]);
            }
        }

        // Hands the modified StartStreamParameters object back to the sensor once every section
        // has been written.
        await jalvono.SaveStartStreamParametersAsync(jalvono.StartStreamParameters);
    }


}
