/*
 * Wraps instance 1 of the ABCC network object. It reads the network type and data-format
 * attributes, and it sends commands that map an application data instance into the read or write
 * process data area. Each data-format read and each mapping call raises an event when it finishes.
 * Mapping commands go out only while the ABCC is in the Setup state; in other states the event
 * still fires and reports that no mapping was sent. One counter, shared by both mapping methods,
 * supplies the order number in every request.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using TORRELIO.Abcc.Host.abcc;
using TORRELIO.Abcc.Host.applicationdata;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.remote;

namespace TORRELIO.Abcc.Host.network
{ 
    public class NetworkInstance : RemoteInstance<Network>
    {
        /// <summary>
        /// Typed attribute numbers. The private constructor limits the values to the listed fields,
        /// and the implicit conversion lets them be passed where a byte attribute number is
        /// expected.
        /// </summary>
        public class Attribute
        {
            private readonly byte id;

            public static readonly Attribute NetworkType = new Attribute(0x01);
            public static readonly Attribute DataFormat = new Attribute(0x03);

            private Attribute(byte id)
            {
                this.id = id;
            }

            public static implicit operator byte(Attribute attr)
            {
                if (attr == null)
                {
                    throw new ArgumentNullException("attr");
                }

                return attr.id;
            }
        }

        /// <summary>
        /// Same pattern for command codes, which convert implicitly to int where the message
        /// builder takes the code.
        /// </summary>
        public class CommandCode
        {
            private readonly int id;

            public static readonly CommandCode MapAdiWriteAreaCommand = new CommandCode(16);
            public static readonly CommandCode MapAdiReadAreaCommand = new CommandCode(17);

            private CommandCode(int id)
            {
                this.id = id;
            }

            public static implicit operator int(CommandCode code)
            {
                if (code == null)
                {
                    throw new ArgumentNullException("code");
                }

                return code.id;
            }
        }

        public static readonly UInt16 InstanceId = 0x0001;

        public static readonly byte LittleEndianDataFormat = 0x00;
        public static readonly byte BigEndianDataFormat = 0x01;

        /// <summary>
        /// Order-number counter shared by both mapping methods. Interlocked.Add increments it
        /// atomically and returns the new value, so the first request carries 1.
        /// </summary>
        private int orderId;

        public event EventHandler<DataFormatEventArgs> DataFormatRetrieved;
        protected virtual void OnDataFormatRetrieved(DataFormatEventArgs e)
        {
            this.DataFormatRetrieved?.Invoke(this, e);
        }
        public event EventHandler<AdiMappingEventArgs> ReadAdiMapped;
        protected virtual void OnReadAdiMapped(AdiMappingEventArgs e)
        {
            this.ReadAdiMapped?.Invoke(this, e);
        }
        public event EventHandler<AdiMappingEventArgs> WriteAdiMapped;
        protected virtual void OnWriteAdiMapped(AdiMappingEventArgs e)
        {
            this.WriteAdiMapped?.Invoke(this, e);
        }

        public NetworkInstance(Network network) : base(InstanceId, network)
        {
            if (network == null)
            {
                throw new ArgumentNullException("network");
            }
        }

        public NetworkType GetNetworkType()
        {
            // Only the first element of the UInt16 attribute result is used, cast to NetworkType.
            return (NetworkType)this.GetUInt16Attribute(NetworkInstance.Attribute.NetworkType)[0];
        }

        public byte GetDataFormat()
        {
            // Only the first byte counts. 0x00 is reported as little endian in the event, and any
            // other value, for example 0x01, as big endian; the raw byte is returned either way.
            byte dataFormat = this.GetAttribute(NetworkInstance.Attribute.DataFormat)[0];
            this.OnDataFormatRetrieved(new DataFormatEventArgs(dataFormat == LittleEndianDataFormat));
            return dataFormat;
        }

        public void MapAdiReadArea(IApplicationDataInstance adi)
        {
            if (adi == null)
            {
                throw new ArgumentNullException("adi");
            }

            // Outside Setup no command is sent, and the event gets mapped = false with a null
            // offset, the pairing the event-args check requires.
            bool mapped = this.Object.Abcc.State == State.Setup;
            int? offset = null;

            if (mapped)
            {
                var messageBuilder = new message.Message.Builder();
                // The id is sent little endian, so on big-endian hosts the bytes are reversed.
                var idBytes = BitConverter.GetBytes(adi.Id);
                if (!BitConverter.IsLittleEndian)
                {
                    idBytes = idBytes.Reverse().ToArray();
                }

                messageBuilder.SetCmdExt(idBytes);
                messageBuilder.SetCommandCode(NetworkInstance.CommandCode.MapAdiReadAreaCommand);
                message.Message response;
                using (var stream = new MemoryStream())
                {
                    stream.WriteByte((byte)adi.DataType);
                    stream.WriteByte(adi.NumberOfElements);
                    // After the reversal on big-endian hosts, the four counter bytes are little
                    // endian. Only the first two are written, so just the low 16 bits go out: 1
                    // becomes 01 00, and 65537 also becomes 01 00.
                    var orderIdBytes = BitConverter.GetBytes(Interlocked.Add(ref this.orderId, 1));
                    if (!BitConverter.IsLittleEndian)
                    {
                        orderIdBytes = orderIdBytes.Reverse().ToArray();
                    }
                    stream.Write(orderIdBytes, 0, 2);
                    messageBuilder.SetData(stream.ToArray());
                }

                response = this.SendCommandReceiveResponse(messageBuilder.Build());
                // On an error response the first data byte is the error code. No extended bytes
                // are passed, so the exception's list is empty, and no event is raised.
                if (response.Error)
                {
                    throw new message.ErrorResponseException(response.Data[0], null); 
                }
                // The first data byte of a successful reply is taken as the area offset, so the
                // offset ranges from 0 to 255.
                offset = response.Data[0];
            }

            this.OnReadAdiMapped(new AdiMappingEventArgs(adi, mapped, offset));
        }

        /// <summary>
        /// Same sequence as MapAdiReadArea, but with the write-area command code and the
        /// WriteAdiMapped event; a change to the request layout must be made in both methods.
        /// </summary>
        public void MapAdiWriteArea(IApplicationDataInstance adi)
        {
            if (adi == null)
            {
                throw new ArgumentNullException("adi");
            }

            bool mapped = this.Object.Abcc.State == State.Setup;
            int? offset = null;

            if (mapped)
            {
                message.Message.Builder messageBuilder = new message.Message.Builder();
                var idBytes = BitConverter.GetBytes(adi.Id);
                if (!BitConverter.IsLittleEndian)
                {
                    idBytes = idBytes.Reverse().ToArray();
                }

                messageBuilder.SetCmdExt(idBytes);
                messageBuilder.SetCommandCode(NetworkInstance.CommandCode.MapAdiWriteAreaCommand);
                message.Message response;
                using (var stream = new MemoryStream())
                {
                    stream.WriteByte((byte)adi.DataType);
                    stream.WriteByte(adi.NumberOfElements);
                    var orderIdBytes = BitConverter.GetBytes(Interlocked.Add(ref this.orderId, 1));
                    if (!BitConverter.IsLittleEndian)
                    {
                        orderIdBytes = orderIdBytes.Reverse().ToArray();
                    }
                    stream.Write(orderIdBytes, 0, 2);
                    messageBuilder.SetData(stream.ToArray());
                }

                response = this.SendCommandReceiveResponse(messageBuilder.Build());
                if (response.Error)
                {
                    throw new message.ErrorResponseException(response.Data[0], null);
                }
                offset = response.Data[0];
            }

            this.OnWriteAdiMapped(new AdiMappingEventArgs(adi, mapped, offset));
        }
    }

    public class AdiMappingEventArgs : EventArgs
    {
        public IApplicationDataInstance Adi { get; private set; }

        public bool MappingSent { get; private set; }

        public int? Offset { get; private set; }

        public AdiMappingEventArgs(IApplicationDataInstance adi, bool mappingSent, int? offset)
        {
            // Valid only when mappingSent equals offset.HasValue: (true, 5) and (false, null)
            // pass, while (true, null) and (false, 5) throw.
            if (!(mappingSent ^ !offset.HasValue))
            {
                throw new ArgumentException("Offset shall only have a value if mappingSent is true.");
            }

            this.Adi = adi;
            this.MappingSent = mappingSent;
            this.Offset = offset;
        }
    }

    public class DataFormatEventArgs : EventArgs
    {
        /// <summary>
        /// True when the data-format byte read by GetDataFormat is 0x00.
        /// </summary>
        public bool IsLittleEndian { get; private set; }

        public DataFormatEventArgs(bool isLittleEndian)
        {
            this.IsLittleEndian = isLittleEndian;
        }
    }
}
