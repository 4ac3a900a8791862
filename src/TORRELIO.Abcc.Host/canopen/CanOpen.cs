using System;
using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.canopen
{
    /// <summary>
    /// The top-level class for the CAN-open Object. Contains a CAN-open specific instance.
    /// </summary>
    public class CanOpen : Local<CanOpenInstance>
    {
        public const byte AbccObjectID = 251;

        private const byte SupportedRevision = 1;
        private const string ObjectName = "CANopen";


        /// <summary>
        /// The user has to assign the values to this instance.
        /// </summary>
        public CanOpenInstance FirstInstance { get; }

        public CanOpen() : base(AbccObjectID)
        {
            FirstInstance = new CanOpenInstance();
            Register(FirstInstance);
        }

        protected override LocalStatic CreateStatic()
        {
            var builder = new LocalStatic.Builder();
            builder.SetNameCallback(() => ObjectName);
            builder.SetRevisionCallback(() => SupportedRevision);
            builder.SetNumberOfInstancesCallback(NumberOfInstances);
            builder.SetHighestInstanceNoCallback(HighestInstanceNo);
            return builder.Build();
        }
    }
}
