/*
 * Tracks one machine axis and publishes each new position through a data source that consumers
 * read via ActualPositionSource.
 */
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.BrameNia.Machine.Specification;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    public class MachineAxis
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public AxisType Type { get; set; }

        /// <summary>
        /// Created with 0 and exposed publicly only as the ISingleDataSource interface; Update is
        /// the public way to add values.
        /// </summary>
        internal DataSource<double> actualPositionSource { get; set; } = new(0);

        public ISingleDataSource<double> ActualPositionSource
        {
            get
            {
                return actualPositionSource;
            }
        }

        public MachineAxis(int index, string name, AxisType axisType, string? description = null)
        {
            Index = index;
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
            Type = axisType;
        }

        public void Update(double position)
        {
            // Each value is stamped with the current UTC time in DateTime.ToBinary form, not with
            // any timestamp from the machine.
            actualPositionSource?.AddData(position, DateTime.UtcNow.ToBinary());
        }
    }
}
