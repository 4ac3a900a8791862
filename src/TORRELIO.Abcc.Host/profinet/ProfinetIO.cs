/*
 * Describes the local object with id 0xF6: the constructor creates and registers a single
 * ProfinetIOInstance, and CreateStatic answers name, revision 2 and instance counts through
 * LocalStatic builder callbacks.
 */
namespace TORRELIO.Abcc.Host.profinet
{
    using TORRELIO.Abcc.Host.local;

    public class ProfinetIO : Local<ProfinetIOInstance>
    {
        public const byte AbccObjectID = 0xF6;

        private const byte SupportedRevision = 2;

        private const string ObjectName = "PROFINET IO";

        public ProfinetIO() : base(AbccObjectID)
        {
            FirstInstance = new ProfinetIOInstance();
            Register(FirstInstance);
        }

        public ProfinetIOInstance FirstInstance { get; private set; }

        protected override LocalStatic CreateStatic()
        {
            var builder = new LocalStatic.Builder();
            builder.SetNameCallback(() => ObjectName);
            builder.SetRevisionCallback(() => SupportedRevision);
            // Delegates to the inherited counters are handed over, not values computed now, so the
            // counts are taken whenever the callbacks run.
            builder.SetNumberOfInstancesCallback(this.NumberOfInstances);
            builder.SetHighestInstanceNoCallback(this.HighestInstanceNo);
            return builder.Build();
        }
    }
}
