using TORRELIO.Abcc.Host.local;

namespace TORRELIO.Abcc.Host.ethercat
{
    /// <summary>
    /// Representation of the EtherCAT object.
    /// </summary>
    public class EtherCat : Local<EtherCatInstance>
    {
        /// <summary>
        /// Object ID. Set the EtherCAT object to this object ID.
        /// </summary>
        public const byte AbccObjectID = 0xF5;

        /// <summary>
        /// Class revision. Update the EtherCAT object to match this version.
        /// </summary>
        private const byte SupportedRevision = 1;

        /// <summary>
        /// Name of the object.
        /// </summary>
        private const string ObjectName = "EtherCAT";

        /// <summary>
        /// First (and only) instance in this object.
        /// </summary>
        public EtherCatInstance FirstInstance { get; }


        public EtherCat() : base(AbccObjectID)
        {
            FirstInstance = new EtherCatInstance();
            Register(FirstInstance);
        }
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
