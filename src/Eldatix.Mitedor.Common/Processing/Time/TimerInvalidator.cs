using System;
using System.Threading;

namespace Eldatix.Mitedor.Common.Processing.Time
{
    /// <summary>
    /// Invalidates every (TimeSpan) elapsed. To be used with other units, for example enabling average over time etc.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TimerInvalidator<T> : GenericSingleProcessingUnit<T, T>, ITimeBased
    {
        private readonly Timer _timer;
        private TimeSpan _Time;
        private DateTime _lastInvalidateTime = DateTime.UtcNow; // Indicates the offset from the timer to the actual elapsed time

        /// <summary>
        /// Indicates the period at which the unit should be invalidated.
        /// Note that this will not always be the actual <see cref="ActualTime"/>.
        /// To get the time between every sample, use the <see cref="ActualTime"/>
        /// </summary>
        public TimeSpan Time
        {
            get => _Time;
            set
            {
                _Time = value;
                _timer?.Change(TimeSpan.Zero, value);
            }
        }


        /// <summary>
        /// Indicates the the actual time since the last invalidation.
        /// Note that this might differ from <see cref="Time"/>.
        /// </summary>
        public TimeSpan ActualTime { get; private set; }

        /// <inheritdoc/>
        public bool IsTimeBased { get; set; } = true;

        /// <summary>
        /// Creates a new instance of the <see cref="TimerInvalidator{T}"/> class.
        /// </summary>
        /// <param name="input">The input to the unit.</param>
        /// <param name="period">The time min between every invalidation.</param>
        public TimerInvalidator(ISingleDataSource<T> input, TimeSpan period) : base(input)
        {
            Time = period;
            _timer = new System.Threading.Timer(TimerCallback, null, TimeSpan.Zero, period);
        }

        /// <inheritdoc />
        protected override T Process()
        {
            return InputValue;
        }

        private void TimerCallback(object state)
        {
            Invalidate();
        }

        /// <inheritdoc />
        public override void Invalidate(long? index = null)
        {
            var newInvalidateTime = DateTime.UtcNow;
            ActualTime = newInvalidateTime - _lastInvalidateTime;
            _lastInvalidateTime = newInvalidateTime;
            base.Invalidate(index);
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _timer?.Dispose();
            base.Dispose();
        }

        /// <inheritdoc />
        protected override void Input_Invalidated(object sender, IndexedInvalidateEventArgs args)
        {
            Index = args.Index;
        }
    }
}
