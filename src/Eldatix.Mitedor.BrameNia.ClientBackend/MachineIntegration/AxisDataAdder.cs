using Eldatix.Mitedor.Common.Processing;
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration
{
    /// <summary>
    /// Adds data to an axis' position or speed data sources. Switches which source that is affected
    /// based on the axis' currently specified mode.
    /// </summary>
    internal class AxisDataAdder : IAddData<double?>, IDisposable
    {
        private readonly Model.Axis _Axis;

        private IDisposable _ModeSubscription;

        private DataSource<double?> _Destination;

        /// <summary>
        /// Initializes a new <see cref="AxisDataAdder"/> with a given <see cref="Model.Axis"/>.
        /// </summary>
        /// <param name="axis">The axis to affect data.</param>
        /// <exception cref="ArgumentNullException"><paramref name="axis"/> is null.</exception>
        public AxisDataAdder(Model.Axis axis)
        {
            _Axis = axis ?? throw new ArgumentNullException(nameof(axis));
            _ModeSubscription = _Axis.ModeSource.Subscribe(UpdateDestination);
            UpdateDestination(_Axis.Mode);
        }

        private void UpdateDestination(Machine.Specification.Cpc1.PositionOrSpeedOutputMode? mode)
        {
            switch (mode)
            {
                case Machine.Specification.Cpc1.PositionOrSpeedOutputMode.Position:
                    _Destination = _Axis._PositionSource;
                    break;
                case Machine.Specification.Cpc1.PositionOrSpeedOutputMode.Speed:
                    _Destination = _Axis._SpeedSource;
                    break;
                default:
                    _Destination = null;
                    break;
            }
        }

        /// <inheritdoc />
        public void AddData(double? data)
        {
            _Destination?.AddData(data);
        }

        /// <inheritdoc />
        public void AddData(double? data, bool triggerInvalidate)
        {
            _Destination?.AddData(data, triggerInvalidate);
        }

        /// <inheritdoc />
        public void AddData(double? data, long? index, bool triggerInvalidate = true)
        {
            _Destination?.AddData(data, index, triggerInvalidate);
        }

        #region IDisposable Support

        // To detect redundant calls
        private bool disposedValue = false;

        /// <summary>
        /// Cleans up any managed and unmanaged resources..
        /// </summary>
        /// <param name="disposing">Indicates whether the call was triggered via the Dispose() method or
        /// via deconstruction of the object.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _ModeSubscription?.Dispose();
                    _ModeSubscription = null;
                    _Destination = null;
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Cleans up any resources held by the component, with no regard to when the component
        /// is garbage collected.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
