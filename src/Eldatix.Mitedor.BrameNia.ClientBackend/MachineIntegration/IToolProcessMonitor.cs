/*
 * Exposes four boolean streams telling whether load, vibration, deflection or temperature
 * monitoring is triggered.
 */
using System;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration;

public interface IToolProcessMonitor
{
    IObservable<bool> IsLoadTriggered { get; }
    IObservable<bool> IsVibrationTriggered { get; }
    IObservable<bool> IsDeflectionTriggered { get; }
    IObservable<bool> IsTemperatureTriggered { get; }
}
