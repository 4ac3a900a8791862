/*
 * Periodically counts the sensor modules that the tool's client reports as connected and how many
 * of them are lost. It raises the tool's sensor-missing event while any are missing and once more
 * after they recover.
 */
using System;
using System.Threading;
using Eldatix.Mitedor.Common.Watchdog;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

public class WatchdogSensorMissingJob : WatchdogJob
{
    private readonly SilentToolsPlusTool tool;
    /// <summary>
    /// Missing count from the previous check, which lets a single event with zero missing report
    /// recovery.
    /// </summary>
    private int _previouslyMissingSensors;

    public WatchdogSensorMissingJob(SilentToolsPlusTool tool, TimeSpan interval, bool isAutoStart = false) : base(interval, isAutoStart)
    {
        this.tool = tool
                    ?? throw new ArgumentNullException(nameof(tool));
        SetAction(new Action<CancellationToken>(CheckSensors));
    }
    
    private void CheckSensors(CancellationToken cancellationToken)
    {
        //hämta anslutna moduler
        //leta bland dem efter ev frånkopplade
        int connectedSensorModulesCount = 0;
        int numberOfMissingSensorModules = 0;
        foreach (var sensorModule in tool.Client.ConnectedSensorModules.Values)
        {
            connectedSensorModulesCount++;
            if (sensorModule.IsLost)
            {
                numberOfMissingSensorModules++;
            }
        }
        if (numberOfMissingSensorModules > 0 || _previouslyMissingSensors > 0) //Send event only when pervious number of missing modules and the current number are not zero (0).
        {
            tool.RaiseSensorMissing(new SensorMissingEventArgs(connectedSensorModulesCount, numberOfMissingSensorModules));
        }
        // For example, counts of 2, 0, 0 over three checks raise events on the first two checks
        // only, and the second event reports zero missing.
        _previouslyMissingSensors = numberOfMissingSensorModules;
    }

}
