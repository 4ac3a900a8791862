/*
 * Turns remote limit commands into saved machine settings. The constructor subscribes once to four
 * limit actions from the receive-action source and maps each message to its Data value. If
 * receiveAction or one of those actions is null, that subscription is skipped. Each handler reads
 * ToolsMachineSettings, changes it and saves it back through the settings manager. A null value is
 * ignored, zero switches that limit off, and any other value is stored as the limit and switches
 * it on before saving.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity.Services;

using System;
using System.Reactive.Linq;
using Abstractions;
using ClientBackend;
using ClientBackend.ExternalConnectivity.Configuration;

/// <summary>
/// Service to save limit values of load, deflection, vibration and temperature.
/// </summary>
public class MonitorSettingsService : IMonitorSettingsService
{
    private readonly ISettingsManager settingsManager;

    /// <summary>
    /// Initiator
    /// </summary>
    /// <param name="settingsManager"></param>
    /// <param name="receiveAction"></param>
    public MonitorSettingsService(ISettingsManager settingsManager, IReceiveAction receiveAction)
    {
        this.settingsManager = settingsManager;

        // Each message is reduced to its Data payload; a null message becomes null, which the
        // handler then drops.
        receiveAction?.SetLoadLimit?.ReceivedActionObservable
            .Select(v => v?.Data).Subscribe(this.SetLoadLimit);

        receiveAction?.SetDeflectionLimit?.ReceivedActionObservable
            .Select(v => v?.Data).Subscribe(this.SetDeflectionLimit);

        receiveAction?.SetVibrationLimit?.ReceivedActionObservable
            .Select(v => v?.Data).Subscribe(this.SetVibrationLimit);

        receiveAction?.SetTemperatureLimit?.ReceivedActionObservable
            .Select(v => v?.Data).Subscribe(this.SetTemperatureLimit);
    }

    private void SetLoadLimit(double? loadLimit)
    {
        // Null means no value was sent, so nothing is read or saved.
        if (loadLimit is null)
            return;

        var toolsMachineSettings = this.settingsManager.GetSettings<ToolsMachineSettings>();

        // Zero disables the limit but leaves LoadLimitHigh at its previous value: sending 0 keeps
        // an old 250 stored, while sending 120.5 stores 120.5 and enables the limit.
        if (loadLimit == 0)
            toolsMachineSettings.IsLoadLimitEnabled = false;
        else
        {
            toolsMachineSettings.LoadLimitHigh = loadLimit.GetValueOrDefault();
            toolsMachineSettings.IsLoadLimitEnabled = true;
        }

        // The whole settings object is saved, so fields this handler did not touch are written
        // back as they were read.
        this.settingsManager.SaveSettings(toolsMachineSettings);
    }

    private void SetDeflectionLimit(double? actionValue)
    {
        if (actionValue is null)
            return;

        var toolsMachineSettings = this.settingsManager.GetSettings<ToolsMachineSettings>();

        if (actionValue == 0)
            toolsMachineSettings.IsDeflectionLimitEnabled = false;
        else
        {
            toolsMachineSettings.DeflectionLimitHigh = actionValue.GetValueOrDefault();
            toolsMachineSettings.IsDeflectionLimitEnabled = true;
        }

        this.settingsManager.SaveSettings(toolsMachineSettings);
    }

    private void SetVibrationLimit(double? actionValue)
    {
        if (actionValue is null)
            return;

        var toolsMachineSettings = this.settingsManager.GetSettings<ToolsMachineSettings>();

        if (actionValue == 0)
            toolsMachineSettings.IsVibrationLimitEnabled = false;
        else
        {
            // Unlike the other three handlers, this one stores into VibrationLimit rather than
            // into a field ending in High.
            toolsMachineSettings.VibrationLimit = actionValue.GetValueOrDefault();
            toolsMachineSettings.IsVibrationLimitEnabled = true;
        }

        this.settingsManager.SaveSettings(toolsMachineSettings);
    }

    private void SetTemperatureLimit(double? actionValue)
    {
        if (actionValue is null)
            return;

        var toolsMachineSettings = this.settingsManager.GetSettings<ToolsMachineSettings>();

        if (actionValue == 0)
            toolsMachineSettings.IsTemperatureLimitEnabled = false;
        else
        {
            toolsMachineSettings.TemperatureLimitHigh = actionValue.GetValueOrDefault();
            toolsMachineSettings.IsTemperatureLimitEnabled = true;
        }

        this.settingsManager.SaveSettings(toolsMachineSettings);
    }
}
