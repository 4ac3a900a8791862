/*
 * Event data with the number of sensors checked and the number missing, both fixed at
 * construction.
 */
using System;
namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools;

public class SensorMissingEventArgs : EventArgs
{
    public SensorMissingEventArgs(int sensorsChecked, int sensorsMissing)
    {
        SensorsChecked = sensorsChecked;
        SensorsMissing = sensorsMissing;
    }

    public int SensorsChecked { get; }
    public int SensorsMissing { get; }
}
