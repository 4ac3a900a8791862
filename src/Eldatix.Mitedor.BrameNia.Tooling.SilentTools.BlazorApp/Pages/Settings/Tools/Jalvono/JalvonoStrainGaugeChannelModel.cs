/*
 * Holds one strain gauge channel's ADC settings as editable properties for a settings page and
 * moves them to and from an Ad7124ChannelSettings record. CopySettingsFrom fills every property,
 * taking each unset (null) field from Ad7124ChannelSettings.Default. CopySettingsTo writes all
 * eight properties back, so a load followed by a save leaves no field null.
 */
using Eldatix.Mitedor.BrameNia.Electronics.Jalvono;
using System.ComponentModel.DataAnnotations;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Settings.Tools.Jalvono;
public class JalvonoStrainGaugeChannelModel
{
    public bool IsEnabled { get; set; }
    public bool IsBipolar { get; set; }
    public bool IsBurnoutDetectionEnabled { get; set; }
    public Ad7124ReferenceSource ReferenceSource { get; set; }
    public Ad7124PgaGain PgaGain { get; set; }
    public Ad7124FilterType FilterType { get; set; }
    public bool IsReject60Hz { get; set; }
    /// <summary>
    /// Allows 1 to 2047 (eleven set bits) when data-annotations validation runs, for example
    /// through a form's validator; assignments made in code are not checked against it.
    /// </summary>
    [Range(0b1, 0b11111111111)]
    public int Fs { get; set; }

    public void CopySettingsFrom(Ad7124ChannelSettings channelSettings)
    {
        IsEnabled = channelSettings.IsEnabled ?? Ad7124ChannelSettings.Default.IsEnabled!.Value;
        IsBipolar = channelSettings.IsBipolar ?? Ad7124ChannelSettings.Default.IsBipolar!.Value;
        IsBurnoutDetectionEnabled = channelSettings.IsBurnoutDetectionEnabled ?? Ad7124ChannelSettings.Default.IsBurnoutDetectionEnabled!.Value;
        ReferenceSource = channelSettings.ReferenceSource ?? Ad7124ChannelSettings.Default.ReferenceSource!.Value;
        PgaGain = channelSettings.PgaGain ?? Ad7124ChannelSettings.Default.PgaGain!.Value;
        FilterType = channelSettings.FilterType ?? Ad7124ChannelSettings.Default.FilterType!.Value;
        IsReject60Hz = channelSettings.IsReject60Hz ?? Ad7124ChannelSettings.Default.IsReject60Hz!.Value;
        Fs = channelSettings.Fs ?? Ad7124ChannelSettings.Default.Fs!.Value;
    }

    public void CopySettingsTo(Ad7124ChannelSettings channelSettings)
    {
        channelSettings.IsEnabled = IsEnabled;
        channelSettings.IsBipolar = IsBipolar;
        channelSettings.IsBurnoutDetectionEnabled = IsBurnoutDetectionEnabled;
        channelSettings.ReferenceSource = ReferenceSource;
        channelSettings.PgaGain = PgaGain;
        channelSettings.FilterType = FilterType;
        channelSettings.IsReject60Hz = IsReject60Hz;
        // Narrowed to ushort; within the validated range of 1 to 2047 no value is lost.
        channelSettings.Fs = (ushort)Fs;
    }
}
