namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;

    /// <summary>
    /// This class controls remote access to the LED object of the Anybus NetBridge.
    /// </summary>
    public class RemoteLed : RemoteObjectBase
    {
        /// <summary>
        /// Object ID specific to the LED object.
        /// </summary>
        private const byte LedObjectId = 0x04;

        /// <summary>
        /// Instance IDs specific to the LED object.
        /// </summary>
        private static class InstanceId
        {
            /// <summary>
            /// LED instance 1: Process active LED.
            /// </summary>
            public const byte InstanceOneProcessActive = 1;

            /// <summary>
            /// LED instance 2: Network status LED.
            /// </summary>
            public const byte InstanceTwo = 2;

            /// <summary>
            /// LED instance 5: Bridge status LED.
            /// </summary>
            public const byte InstanceFiveState = 5;

            /// <summary>
            /// LED instance 6: Power LED.
            /// </summary>
            public const byte InstanceSixPower = 6;
        }

        /// <summary>
        /// Gets the unique object identifier.
        /// </summary>
        public override byte ObjectId => LedObjectId;

        /// <summary>
        /// Gets the LED instance 1: Process Active LED.
        /// Corresponds to instance 1 in the LED object in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public RemoteLedInstance LedInstanceOneProcessActive { get; private set; }

        /// <summary>
        /// Gets the LED instance 2: Network status LED.
        /// Corresponds to instance 2 in the LED object in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public RemoteLedInstance LedInstanceTwo { get; private set; }

        /// <summary>
        /// Gets the LED instance 5: Bridge status LED.
        /// Corresponds to instance 5 in the LED object in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public RemoteLedInstance LedInstanceFiveState { get; private set; }

        /// <summary>
        /// Gets the LED instance 6: Power LED.
        /// Corresponds to instance 6 in the LED object in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        public RemoteLedInstance LedInstanceSixPower { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteLed"/> class, allowing remote operations involving Anybus NetBridge CC-Link IE Field LEDs.
        /// </summary>
        /// <param name="channel">The command channel for communication.</param>
        public RemoteLed(CommandChannel channel) : base(channel)
        {
            this.LedInstanceOneProcessActive = new RemoteLedInstance(this, InstanceId.InstanceOneProcessActive);
            this.LedInstanceTwo = new RemoteLedInstance(this, InstanceId.InstanceTwo);
            this.LedInstanceFiveState = new RemoteLedInstance(this, InstanceId.InstanceFiveState);
            this.LedInstanceSixPower = new RemoteLedInstance(this, InstanceId.InstanceSixPower);
        }
    }
}
