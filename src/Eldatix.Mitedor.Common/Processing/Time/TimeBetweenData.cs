using System;

namespace Eldatix.Mitedor.Common.Processing.Time
{
    /// <summary>
    /// Calculates the time between data in the input data source.
    /// </summary>
    public class TimeBetweenData: SingleOutputProcessingUnit<TimeSpan>
    {
        private readonly DataSource<TimeSpan> _timeSinceLastData = new();

        private DateTime? _lastDataTime;
        private DateTime? _currentDataTime;

        /// <summary>
        /// The data source that this unit operates on.
        /// </summary>
        protected IDataSource _input;
        /// <summary>
        /// The input to this unit, any invalidated signals from the input will trigger an invalidation and updated output.
        /// </summary>
        public IDataSource Input
        {
            get => _input;
            set
            {
                // Unhook old input, if there is one
                if (_input != null)
                {
                    _input.Invalidated -= Input_Invalidated;
                }

                // Hook new input, if it's not null
                if (value != null)
                {
                    _input = value;
                    _input.Invalidated += Input_Invalidated;
                }
                else
                {
                    _input = null;
                }
            }
        }

        /// <summary>
        /// Creates a new instance of time between inputs unit.
        /// </summary>
        /// <param name="input"></param>
        public TimeBetweenData(IDataSource input)
        {
            Input = input;
        }

        private TimeSpan CalculateTimeDifference()
        {
            if (_lastDataTime.HasValue && _currentDataTime.HasValue)
            {
                return _currentDataTime.Value - _lastDataTime.Value;
            }

            return TimeSpan.Zero;
        }

        #region IDataSource implementations

        /// <inheritdoc />
        public override TimeSpan Output => _timeSinceLastData.Output;

        /// <inheritdoc />
        protected override long? GetIndexFromInput()
        {
            return Input.Index;
        }

        /// <inheritdoc />
        protected void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            Index = args.Index;

            _lastDataTime = _currentDataTime;

            // Use current datetime to get timeSpan in case no index from source
            _currentDataTime = DateTime.FromBinary(Index ?? DateTime.UtcNow.ToBinary());
            if (_lastDataTime.HasValue)
            {
                _timeSinceLastData.AddData(CalculateTimeDifference(), Index);
                Invalidate(Index);
            }
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _timeSinceLastData.Dispose();
            base.Dispose();
        }
        #endregion
    }
}
