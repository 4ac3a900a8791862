using TORRELIO.Abcc.Host.local;
using System;

namespace TORRELIO.Abcc.Host.ethernet_ip
{
    /// <summary>
    /// Representation of the EtherNet/IP object.
    /// </summary>
    public class EthernetIP : Local<EthernetIPInstance>
    {
        /// <summary>
        /// Object ID. Set the EtherNet/IP object to this object ID.
        /// </summary>
        public const byte AbccObjectID = 0xF8;

        /// <summary>
        /// Class revision. Update the EtherNet/IP object to match this version.
        /// </summary>
        private const byte SupportedRevision = 2;

        /// <summary>
        /// Name of the object.
        /// </summary>
        private const string ObjectName = "EtherNet/IP";

        /// <summary>
        /// First (and only) instance in this object.
        /// </summary>
        public EthernetIPInstance FirstInstance { get; }


        public EthernetIP() : base(AbccObjectID)
        {
            FirstInstance = new EthernetIPInstance();
            Register(FirstInstance);
        }

        /// <summary>
        /// Adds static information
        /// </summary>
        protected override LocalStatic CreateStatic()
        {
            LocalStatic.Builder builder = new LocalStatic.Builder();
            builder.SetNameCallback(() => ObjectName);
            builder.SetRevisionCallback(() => SupportedRevision);
            builder.SetNumberOfInstancesCallback(NumberOfInstances);
            builder.SetHighestInstanceNoCallback(HighestInstanceNo);
            return builder.Build();
        }
    }
}
