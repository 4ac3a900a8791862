/*
 * Describes one signal by its type, name, byte offset and size.
 */
namespace Eldatix.Mitedor.BrameNia.Machine.Data.Cpc2
{
    public class Cpc2SignalSummary
    {
        public string SignalType { get; set; }
        public string Name { get; set; }
        public int Offset { get; set; }
        public int Size { get; set; }

        /// <summary>
        /// The constructor takes size before offset, the reverse of the property order, so
        /// positional calls must pass them in that order.
        /// </summary>
        public Cpc2SignalSummary(string signalType, string name, int size, int offset)
        {
            this.SignalType = signalType;
            this.Name = name;
            this.Size = size;
            this.Offset = offset;
        }
    }
}
