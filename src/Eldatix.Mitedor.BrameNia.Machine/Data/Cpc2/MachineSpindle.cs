/*
 * Tracks one spindle and publishes each speed passed to Update, stamped with the current UTC time,
 * through ActualSpeedSource.
 */
using Eldatix.Mitedor.Common.Processing;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    public class MachineSpindle
    {
        public int Index { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        internal DataSource<double> actualSpeedSource { get; set; } = new(0);

        public ISingleDataSource<double> ActualSpeedSource
        {
            get
            {
                return actualSpeedSource;
            }
        }

        public MachineSpindle(int index, string name, string? description = null)
        {
            Index = index;
            // A null name or description becomes an empty string, so neither property is null
            // right after construction.
            Name = name ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public void Update(double speed)
        {
            actualSpeedSource?.AddData(speed, DateTime.UtcNow.ToBinary());
        }
    }
}
