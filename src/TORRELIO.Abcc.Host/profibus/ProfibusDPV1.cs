/*
 * Describes the local object with id 0xFD: the constructor creates and registers its single
 * instance, and CreateStatic supplies the name, revision 4 and instance counts to a LocalStatic
 * builder as callbacks.
 */
namespace TORRELIO.Abcc.Host.profibus
{
    using TORRELIO.Abcc.Host.local;

    public class ProfibusDPV1 : Local<ProfibusDPV1Instance>
    {
        public const byte AbccObjectID = 0xFD;

        private const byte SupportedRevision = 4;

        private const string ObjectName = "PROFIBUS DP-V1";

        public ProfibusDPV1() : base(AbccObjectID)
        {
            this.FirstInstance = new ProfibusDPV1Instance();
            this.Register(this.FirstInstance);
        }

        public ProfibusDPV1Instance FirstInstance { get; private set; }

        protected override LocalStatic CreateStatic()
        {
            var builder = new LocalStatic.Builder();
            builder.SetNameCallback(() => ObjectName);
            builder.SetRevisionCallback(() => SupportedRevision);
            // Method groups are passed, so the builder gets delegates to the inherited counters
            // rather than numbers taken at this moment.
            builder.SetNumberOfInstancesCallback(this.NumberOfInstances);
            builder.SetHighestInstanceNoCallback(this.HighestInstanceNo);
            return builder.Build();
        }
    }
}
