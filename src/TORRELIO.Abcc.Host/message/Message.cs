using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Common.Abcc;

namespace TORRELIO.Abcc.Host.message
{
    /// <summary>
    /// Immutable value class that represents an ADI Message that may be sent to or received from an instance of an ABCC fieldbus adapter.
    /// 
    /// To create a new instance of this immutable class, use one of the new* methods in this class to create a builder 
    /// object, which may be subsequently edited with calls to the Builder's functions and finalized by calling the Build() function.
    /// 
    /// Generally, this should never be done directly by the user code, since the new* methods handle the common cases for all*  
    /// incoming objects. Only create your own Message if you either create your own Host or adapter protocol or to write test 
    /// code.
    /// 
    /// For creating your own ADI Message, please refer to the ABCC Fieldbus Adapters Error Code Appendix for the objects that 
    /// are supported, as well as any restrictions that may be related to your specific adapter's fieldbus network and/or 
    /// application data objects.
    /// </summary>
    public class Message
    {
        #region Fields

        public static readonly int MessageHeaderLength = 8;
        private const byte ErrorMask = 0x80;
        private const byte CommandMask = 0x40;
        private const byte CommandCodeMask = 0x3F;
        private const int DataSizeOffset = 0x05;

        private readonly byte sourceId;
        private readonly byte destinationObjectId;
        private readonly ushort instanceId;
        private readonly byte flags;
        private readonly IReadOnlyList<byte> cmdExt;
        private readonly IReadOnlyList<byte> data;

        #endregion
        #region Builder class



        /// <summary>
        /// Builder class for creating new Message objects
        /// 
        /// Call the methods to set the values of desired fields, then call the Build() function to return a finalized, 
        /// immutable Message object.
        /// </summary>
        public class Builder
        {
            private List<byte> cmdExt;
            private int flags;
            private ushort instanceId;
            private byte destinationObjectId;
            private byte sourceId;

            public byte GetSourceId() => sourceId;

            public Builder SetSourceId(byte sourceId)
            {
                this.sourceId = sourceId;
                return this;
            }

            public byte GetDestinationObjectId() => destinationObjectId;

            public Builder SetDestinationObjectId(byte objectId)
            {
                destinationObjectId = objectId;
                return this;
            }

            public ushort GetInstanceId() => instanceId;

            public Builder SetInstanceId(ushort instanceId)
            {
                this.instanceId = instanceId;
                return this;
            }

            /// <summary>
            /// Set the flags to indicate if this is an error response.
            /// </summary>
            /// <param name="error"><c>true</c> if the message is an error response, <c>false</c> otherwise.</param>
            public Builder SetErrorFlag(bool error)
            {
                if (error)
                    flags |= ErrorMask;
                else
                    flags &= ~ErrorMask;
                return this;
            }

            public byte GetFlags() => (byte)flags;

            public Builder SetFlags(byte flags)
            {
                this.flags = flags;
                return this;
            }

            /// <summary>
            /// Set the flags to indicate if this is a command message.
            /// </summary>
            /// <param name="command"><c>true</c> if the message is a command, <c>false</c> otherwise.</param>
            public Builder SetCommandFlag(bool command)
            {
                if (command)
                    flags |= CommandMask;
                else
                    flags &= ~CommandMask;
                return this;
            }

            /// <exception cref="ArgumentOutOfRangeException">The <paramref name="commandCode"/> is out of range.</exception>
            public Builder SetCommandCode(int commandCode)
            {
                // check the command code
                if ((commandCode & CommandCodeMask) != commandCode)
                    throw new ArgumentOutOfRangeException(nameof(commandCode), $@"Invalid command code: {commandCode:X}");
                // unset all command code flags
                flags &= ~CommandCodeMask;
                flags |= commandCode; // set the bits according to the given command
                return this;
            }

            public IReadOnlyList<byte> GetCmdExt() => cmdExt;

            /// <exception cref="ArgumentNullException">The <paramref name="cmdExt"/> is <c>null</c>.</exception>
            /// <exception cref="ArgumentException">The <paramref name="cmdExt"/> is not the expected length.</exception>
            public Builder SetCmdExt(IReadOnlyList<byte> cmdExt)
            {
                if (cmdExt == null)
                    throw new ArgumentNullException(nameof(cmdExt));
                if (cmdExt.Count != 2)
                    throw new ArgumentException(@"Unexpected length of the CmdExt content.");
                this.cmdExt = cmdExt.ToList();
                return this;
            }

            private List<byte> data;

            public IReadOnlyList<byte> GetData() => data;

            /// <summary>
            /// Sets the data field of the message to be built.
            /// </summary>
            /// <param name="data">The data field for this message.</param>
            /// <returns>The builder object, to allow chaining call of other <c>SetXXX()</c> methods.</returns>
            /// <exception cref="ArgumentNullException">The <paramref name="data"/> is <c>null</c>.</exception>
            public Builder SetData(IReadOnlyList<byte> data)
            {
                if (data == null)
                    throw new ArgumentNullException(nameof(data));
                this.data = data.ToList();
                return this;
            }

            public Message Build() => new Message(this);
        }



        #endregion
        #region Constructor



        /// <summary>
        /// Constructor that should NEVER be called by the user.
        /// 
        /// Please use the new* methods, which return Builder objects, which in turn have Build() methods to create 
        /// immutable Message objects.
        /// 
        /// Internal note: This constructor handles all checks for correctness of a Message object and then sets
        /// the finalized values for the immutable fields.
        /// </summary>
        private Message(Builder builder)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));
            // check of valid data, allows empty data field.
            if (builder.GetData() == null)
                throw new ArgumentException(@"No Data value specified.");
            // check that we don't have both error and command flags set
            if ((builder.GetFlags() & (ErrorMask | CommandMask)) == (ErrorMask | CommandMask))
                throw new ArgumentException(@"Both Error and Command flags may not be set.");

            cmdExt = builder.GetCmdExt() ?? new byte[2];
            data = builder.GetData();
            flags = builder.GetFlags();
            instanceId = builder.GetInstanceId();
            destinationObjectId = builder.GetDestinationObjectId();
            sourceId = builder.GetSourceId();
        }



        #endregion
        #region Public functions



        public byte SourceId => sourceId;

        public byte DestinationObjectId => destinationObjectId;

        public ushort InstanceId => instanceId;

        public bool Error => (flags & ErrorMask) == ErrorMask;

        public bool Command => (flags & CommandMask) == CommandMask;

        public int CommandCode => flags & CommandCodeMask;

        public IReadOnlyList<byte> CmdExt => cmdExt;

        public IReadOnlyList<byte> Data => data;

        public Message NewCommand(byte sourceId)
        {
            var newMessageBuilder = new Builder();
            newMessageBuilder.SetSourceId(sourceId);
            newMessageBuilder.SetDestinationObjectId(destinationObjectId);
            newMessageBuilder.SetInstanceId(instanceId);
            newMessageBuilder.SetCommandFlag(true);
            newMessageBuilder.SetCommandCode(CommandCode);
            newMessageBuilder.SetCmdExt(cmdExt);
            newMessageBuilder.SetData(data);
            return newMessageBuilder.Build();
        }

        public Message NewCommandFromSourceId(byte sourceId)
        {
            var newMessageBuilder = new Builder();
            newMessageBuilder.SetSourceId(sourceId);
            newMessageBuilder.SetDestinationObjectId(destinationObjectId);
            newMessageBuilder.SetInstanceId(instanceId);
            newMessageBuilder.SetFlags(flags);
            newMessageBuilder.SetCmdExt(cmdExt);
            newMessageBuilder.SetData(data);
            return newMessageBuilder.Build();
        }

        public Message NewCommandFromDestinationObjectId(byte objectId)
        {
            var newMessageBuilder = new Builder();
            newMessageBuilder.SetSourceId(sourceId);
            newMessageBuilder.SetDestinationObjectId(objectId);
            newMessageBuilder.SetInstanceId(instanceId);
            newMessageBuilder.SetFlags(flags);
            newMessageBuilder.SetCmdExt(cmdExt);
            newMessageBuilder.SetData(data);
            return newMessageBuilder.Build();
        }

        public Message NewCommandFromInstanceId(ushort instanceId)
        {
            var newMessageBuilder = new Builder();
            newMessageBuilder.SetSourceId(sourceId);
            newMessageBuilder.SetDestinationObjectId(destinationObjectId);
            newMessageBuilder.SetInstanceId(instanceId);
            newMessageBuilder.SetFlags(flags);
            newMessageBuilder.SetCmdExt(cmdExt);
            newMessageBuilder.SetData(data);
            return newMessageBuilder.Build();
        }

        public Message NewResponse() => NewResponse(new byte[0]);

        public Message NewResponse(bool value) => NewResponse(new[] { (byte)(value ? 1 : 0) });

        public Message NewResponse(byte value) => NewResponse(new[] { value });

        public Message NewResponse(ushort value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return NewResponse(bytes);
        }

        public Message NewResponse(uint value)
        {
            var bytes = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return NewResponse(bytes);
        }

        public Message NewResponse(string str)
        {
            if (str == null)
                throw new ArgumentNullException(nameof(str));
            return NewResponse(DataTypeConverter.StringEncoding.GetBytes(str));
        }

        public Message NewResponse(IList<byte> data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            var newMessageBuilder = new Builder();
            newMessageBuilder.SetSourceId(sourceId);
            newMessageBuilder.SetDestinationObjectId(destinationObjectId);
            newMessageBuilder.SetInstanceId(instanceId);
            newMessageBuilder.SetCommandCode(CommandCode);
            newMessageBuilder.SetCmdExt(cmdExt.ToList());
            newMessageBuilder.SetData(data.ToList());
            return newMessageBuilder.Build();
        }

        public Message NewErrorResponse(ErrorCode code)
        {
            if (code == null)
                throw new ArgumentNullException(nameof(code));
            return NewErrorResponse(new byte[] { (byte)code });
        }

        public Message NewErrorResponse(IList<byte> data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            var newMessageBuilder = new Builder();
            newMessageBuilder.SetInstanceId(instanceId);
            newMessageBuilder.SetDestinationObjectId(destinationObjectId);
            newMessageBuilder.SetSourceId(sourceId);
            newMessageBuilder.SetCmdExt(cmdExt.ToList());
            newMessageBuilder.SetCommandCode(CommandCode);
            newMessageBuilder.SetData(data.ToList());
            newMessageBuilder.SetErrorFlag(true);
            return newMessageBuilder.Build();
        }

        public byte[] Render()
        {
            // Render first to a memory stream, since its fast and doesn't put the socket in a push mode where we do frequent small 
            // network sends. A drawback is that this double copies the data, since the underlying MemoryStream has to allocate a copy
            // ot the buffer 
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(sourceId);
                ms.WriteByte(destinationObjectId);
                var instanceIdBytes = BitConverter.GetBytes(instanceId);
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(instanceIdBytes);
                ms.Write(instanceIdBytes, 0, 2);
                ms.WriteByte(flags);
                ms.WriteByte((byte)data.Count);
                foreach (var cmdExtElement in cmdExt)
                    ms.WriteByte(cmdExtElement);
                foreach (var dataElement in data)
                    ms.WriteByte(dataElement);
                return ms.ToArray();
            }
        }

        public static Message Parse(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            using (var ms = new MemoryStream(buffer))
            {
                var builder = new Builder();
                var sourceId = ms.ReadByte();
                if (sourceId < 0)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                builder.SetSourceId((byte)sourceId);

                var destinationObjectId = ms.ReadByte();
                if (destinationObjectId < 0)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                builder.SetDestinationObjectId((byte)destinationObjectId);

                var instanceIdBytes = new byte[2];
                if (ms.Read(instanceIdBytes, 0, 2) < 2)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(instanceIdBytes);
                builder.SetInstanceId(BitConverter.ToUInt16(instanceIdBytes, 0));

                var flags = ms.ReadByte();
                if (flags < 0)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                builder.SetFlags((byte)flags);

                // first read the data length
                var dataLength = ms.ReadByte();
                if (dataLength < 0)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                var dataBuffer = new byte[dataLength];
                var cmdExtBuffer = new byte[2];
                if (ms.Read(cmdExtBuffer, 0, cmdExtBuffer.Length) < cmdExtBuffer.Length)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                builder.SetCmdExt(cmdExtBuffer);

                if (ms.Read(dataBuffer, 0, dataBuffer.Length) < dataBuffer.Length)
                    throw new InvalidDataException(@"Cannot parse data: The message buffer is too short.");
                builder.SetData(dataBuffer);

                return builder.Build();
            }
        }

        /// <summary>
        /// This helper function retrieves the the size of the data field from the given message header.
        /// </summary>
        /// <param name="messageHeader">The raw message header that shall be checked.</param>
        /// <returns>The value of the <see cref="Data"/> field's size.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the <paramref name="messageHeader"/> parameter is <c>null</c>.</exception>
        public static ushort GetDataFieldSizeFromHeader(IEnumerable<byte> messageHeader) 
            => messageHeader == null ? throw new ArgumentNullException(nameof(messageHeader)) : messageHeader.ElementAt(DataSizeOffset);

        #endregion
    }
}
