/*
 * Gives typed access to the remote object with ID 1 and its instance 1. Anybus is created only
 * through NewInstance, which rejects a null connection. AnybusInstance wraps an Anybus and reads
 * the exception code or writes the setup-complete flag through the inherited attribute calls,
 * using Attribute values that convert implicitly to byte IDs.
 */
using System;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.remote;
using TORRELIO.Common;

namespace TORRELIO.Abcc.Host.anybus
{
    public class Anybus : Remote
    {
        public static readonly byte ObjectId = 1;

        /// <summary>
        /// Private, so every Anybus goes through NewInstance and its null check.
        /// </summary>
        private Anybus(Abcc.Host.abcc.Abcc abcc) : base(ObjectId, abcc)
        {
        }

        /// <summary>
        /// Instantiate the ABCC object.
        /// </summary>
        /// <param name="abcc">The connection.</param>
        public static Anybus NewInstance(Abcc.Host.abcc.Abcc abcc)
        {
            if (abcc == null)
            {
                throw new System.ArgumentNullException("abcc");
            }
            return new Anybus(abcc);
        }
    }
    
    public class AnybusInstance : RemoteInstance<Anybus>
    {
        public static readonly ushort InstanceId = 1;

        public AnybusInstance(Anybus anybus) : base(InstanceId, anybus)
        {
            if (anybus == null)
            {
                throw new System.ArgumentNullException("anybus");
            }
        }

        public class Attribute
        {
            /// <summary>
            /// The private constructor limits the attribute IDs to these two fields, 5 and 6.
            /// </summary>
            public static readonly Attribute SetupComplete = new Attribute(5);
            public static readonly Attribute ExceptionCode = new Attribute(6);

            private readonly byte id;

            private Attribute(byte id)
            {
                this.id = id;
            }

            /// <summary>
            /// Lets an Attribute be passed wherever a byte ID is expected, as in the two methods
            /// below; a null Attribute throws rather than yielding ID 0.
            /// </summary>
            public static implicit operator byte(Attribute attr)
            {
                if (attr == null)
                {
                    throw new System.ArgumentNullException("attr");
                }
                return attr.id;
            }
        }

        public byte GetExceptionCode()
        {
            // Only the first byte of the returned value is used, so the exception code is read as
            // a single byte.
            return GetEnumValueAttribute(Attribute.ExceptionCode)[0];
        }

        public void SetSetupComplete(bool value)
        {
            SetAttribute(Attribute.SetupComplete, value);
        }
    }
}
