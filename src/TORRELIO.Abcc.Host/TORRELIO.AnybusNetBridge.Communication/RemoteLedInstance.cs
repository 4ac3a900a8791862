namespace TORRELIO.AnybusNetBridge.Communication
{
    using System;

    /// <summary>
    /// This class controls remote access to instances of the LED object of the Anybus NetBridge.
    /// </summary>
    public class RemoteLedInstance : RemoteInstanceBase
    {
        /// <summary>
        /// LED instance command attribute: Color.
        /// </summary>
        protected const byte InstanceAttributeColor = 0x1;

        /// <summary>
        /// LED instance command attribute: Frequency.
        /// </summary>
        protected const byte InstanceAttributeFrequency = 0x2;

        /// <summary>
        /// Instance ID of the instance.
        /// </summary>
        private readonly byte instanceId;

        /// <summary>
        /// Gets the unique instance ID.
        /// </summary>
        public override byte InstanceId => this.instanceId;

        /// <summary>
        /// Initializes a new instance of the <see cref="RemoteLedInstance"/> class, allowing remote operations involving an Anybus NetBridge LED.
        /// </summary>
        /// <param name="ledObject">The remote LED object.</param>
        /// <param name="instanceId">The unique instance ID of the LED instance.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <para>
        /// If the <paramref name="ledObject">LED object</paramref> is <see langword="null"/>.
        /// </para>
        /// </exception>
        internal RemoteLedInstance(RemoteLed ledObject, byte instanceId) : base(ledObject)
        {
            if (ledObject == null)
            {
                throw new ArgumentNullException(nameof(ledObject));
            }

            this.instanceId = instanceId;
        }

        /// <summary>
        /// Gets the LED's color.
        /// Corresponds to the Color attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The LED's color.</returns>
        /// <seealso cref="SetLedColor(LedColor)"/>
        public LedColor GetLedColor()
        {
            return (LedColor)this.GetByteAttribute(InstanceAttributeColor);
        }

        /// <summary>
        /// Sets the LED's color.
        /// Corresponds to the Color attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="color">The LED's color.</param>
        /// <seealso cref="GetLedColor()"/>
        public void SetLedColor(LedColor color)
        {
            this.SetByteAttribute(InstanceAttributeColor, (byte)color);
        }

        /// <summary>
        /// Gets the LED's frequency.
        /// Corresponds to the Frequency attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <returns>The LED's frequency.</returns>
        /// <seealso cref="SetLedFrequency(LedFrequency)"/>
        public LedFrequency GetLedFrequency()
        {
            return (LedFrequency)this.GetByteAttribute(InstanceAttributeFrequency);
        }

        /// <summary>
        /// Sets the LED's frequency.
        /// Corresponds to the Frequency attribute in the Anybus NetBridge Protocol Specification (HM165 rev B).
        /// </summary>
        /// <param name="frequency">The LED's frequency.</param>
        /// <seealso cref="GetLedFrequency"/>
        public void SetLedFrequency(LedFrequency frequency)
        {
            this.SetByteAttribute(InstanceAttributeFrequency, (byte)frequency);
        }
    }
}
