/*
 * Turns a battery cell model and measured voltage (plus optional current) sources into a chain of
 * derived data sources. Voltage is smoothed by a moving average, mapped through the cell's
 * percentage curve and divided by 100 into a fraction. A comparator against an adjustable voltage
 * threshold flags external power, and the Invalidated event of a Distinct wrapper on that flag
 * empties the voltage average. With a current source, charge, power, energy and time-to-empty
 * sources are built too, all wired once from the constructor.
 */
using System;
using System.Runtime.CompilerServices;
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Processing.Arithmetic;

namespace Eldatix.Mitedor.BrameNia.Electronics;

public class Battery
{
    private IBatteryCell                         _batteryCell;
    /// <summary>
    /// Keeps the threshold as a data source, starting at 4.21, so the comparator built on it sees
    /// values set later through the property.
    /// </summary>
    private readonly DataSource<double> _connectedToExternalPowerSourceVoltageThresholdDataSource = new DataSource<double>(4.21);
    public ISingleDataSource<double>                                   Voltage                                              { get; }
    public ISingleDataSource<double>                                   Current                                              { get; }
    public ISingleDataSource<double>                                   EstimatedChargeRemaining      { get; }
    public ISingleDataSource<double>                                   AccumulatedChargeUsed         { get; private set; }
    public ISingleDataSource<double>                                   AccumulatedEnergyUsed         { get; private set; }
    public ISingleDataSource<double>                                   Watt                          { get; private set; }
    public double                                                      TotalCapacity => _batteryCell.TotalCapacity;
    public double ConnectedToExternalPowerSourceVoltageThreshold
    {
        get => _connectedToExternalPowerSourceVoltageThresholdDataSource.Output;
        set => _connectedToExternalPowerSourceVoltageThresholdDataSource.AddData(value);
    }
    public ISingleDataSource<double> RelativeCapacityRemaining { get; private set; }
    /// <summary>
    /// Each read builds a new MultiplyConstant wrapper, turning for example 0.8 into 80.
    /// </summary>
    public ISingleDataSource<double> PercentageRemaining => new MultiplyConstant(RelativeCapacityRemaining, 100);
    public ISingleDataSource<TimeSpan> TimeRemainingEmpty { get; private set; }
    public ISingleDataSource<bool>                                     ConnectedToExternalPowerSource { get; private set; }
        /// <param name="batteryCell">The battery cell</param>
        /// <param name="voltageSource">Provides the measured cell voltage</param>
        /// <param name="currentSource">Provides the measured cell current, if device have a coloumb counter</param>
        /// <param name="estimatedChargeRemainingSource">Provides the estimated charge remaining</param>
    public Battery(IBatteryCell batteryCell, ISingleDataSource<double> voltageSource, ISingleDataSource<double> currentSource = null, ISingleDataSource<double> estimatedChargeRemainingSource = null)
    {
        // Only the cell is checked here; currentSource and estimatedChargeRemainingSource may stay
        // null.
        _batteryCell = batteryCell ?? throw new ArgumentNullException(nameof(batteryCell), "Battery cell cannot be null.");
        Voltage = voltageSource;
        Current = currentSource;
        EstimatedChargeRemaining = estimatedChargeRemainingSource;

        InitializeOutputs();
    }

    private void InitializeOutputs()
    {
        MovingAverage voltageMovingAverage = new MovingAverage(Voltage, 30);
        // Example: if the cell curve returns 80 for the averaged voltage, this source yields 0.8.
        RelativeCapacityRemaining = new SingleProcessingUnit<double, double>(voltageMovingAverage, v => _batteryCell.CalculatePercentage(v) / 100d);

        ConnectedToExternalPowerSource =  new Comparator( Voltage, _connectedToExternalPowerSourceVoltageThresholdDataSource, 0, false);
        // Emptying the average when the flag changes keeps samples taken under the other power
        // state out of the capacity estimate.
        new Distinct<bool>(ConnectedToExternalPowerSource).Invalidated += (sender, e) => voltageMovingAverage.Empty();

        // Without a current source, AccumulatedChargeUsed, Watt, AccumulatedEnergyUsed and
        // TimeRemainingEmpty stay null.
        if (Current != null)
        {
            AccumulatedChargeUsed      = new TimeIntegrator(Current);
            Watt                       = new Multiply(Voltage, Current, true);
            AccumulatedEnergyUsed      = new TimeIntegrator(Watt);
            MovingAverage movingAverageCurrent = new MovingAverage(Current, 30);
            TimeRemainingEmpty = new DualInputSingleOutput<double, double, TimeSpan>(RelativeCapacityRemaining, movingAverageCurrent, (rp, c) => CalculateTimeRemainingFromCurrent(rp, c), true);
        }  
    }

    private TimeSpan CalculateTimeRemainingFromCurrent(double relativeCapacityRemaining, double current)
    {
        // Zero current means no drain, so it returns TimeSpan.MaxValue instead of dividing by
        // zero.
        if (current == 0)
            return TimeSpan.MaxValue;
        // Only 90% of the remaining capacity is counted. Example: 0.5 × 2.0 × 0.9 / 0.45 gives 2
        // hours.
        return TimeSpan.FromHours((relativeCapacityRemaining * TotalCapacity * 0.9 / current));
    }

    

    /// <summary>
    /// Returns the raw cell curve value for one voltage, without the moving average or the division
    /// by 100 that RelativeCapacityRemaining applies.
    /// </summary>
    public double CalculatePercentage(double currentCellVoltage)
    {
        return _batteryCell.CalculatePercentage(currentCellVoltage);
    }
}
