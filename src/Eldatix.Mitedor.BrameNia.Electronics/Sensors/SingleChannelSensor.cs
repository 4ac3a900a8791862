/*
 * Base for a sensor with one channel, where raw values live in Channel and derived classes supply
 * Output. Most members forward to Channel, but Subscribe maps each channel notification to the
 * current Output rather than to the pushed raw value.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics.Sensors
{
    public abstract class SingleChannelSensor(Guid dataTypeId) : Sensor(dataTypeId), ISingleDataSource<double>
    {
        public SensorChannel Channel { get; } = new SensorChannel();
        public abstract double Output { get;}

        /// <summary>
        /// The unconverted latest value from Channel, as opposed to Output.
        /// </summary>
        public double OutputRaw => ((ISingleDataSource<double>)Channel).Output;

        public Type OutputType => ((ISingleDataSource)Channel).OutputType;

        public ISingleDataSource OriginalSource => ((IDataSourceProxy)Channel).OriginalSource;

        public string Description { get => ((IDataSource)Channel).Description; set => ((IDataSource)Channel).Description = value; }

        public long? Index => ((IIndexSource)Channel).Index;

        public event EventHandler<IndexedInvalidateEventArgs> Invalidated { add => ((IDataSource)Channel).Invalidated += value; remove => ((IDataSource)Channel).Invalidated -= value; }

        public override void Dispose()
        {
            Channel.Dispose();
        }

        public IDisposable Subscribe(IObserver<double> observer)
        {
            // Output is read at the moment each notification arrives.
            return System.Reactive.Linq.Observable.Select((IObservable<double>)Channel, _ => Output).Subscribe(observer);
        }

        public IObservable<LongIndexedValue<double>> WithIndex()
        {
            // WithIndex still yields raw channel values, unlike Subscribe.
            return ((ISingleDataSource<double>)Channel).WithIndex();
        }
    }
}
