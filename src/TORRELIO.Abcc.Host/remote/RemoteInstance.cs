/*
 * Base for one instance of a remote object, with typed helpers that read and write its attributes.
 * Each request is built with Message.Builder, with the attribute number and an index or zero in
 * CmdExt. It is then passed to SendCommandReceiveResponse, which adds this instance id and hands
 * it to the owning Remote, which adds the object id and sends it over the Abcc connection. Typed
 * getters check the response length before converting, and typed setters turn values into bytes
 * before calling the byte-list overloads. RemoteStatic addresses instance 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TORRELIO.Common;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;

namespace TORRELIO.Abcc.Host.remote
{
    public abstract class RemoteInstance<T> where T : Remote
    {
        /// <summary>
        /// Instance number written into every command by SendCommandReceiveResponse; RemoteStatic
        /// uses 0.
        /// </summary>
        private readonly UInt16 id;

        protected RemoteInstance(UInt16 id, T remote)
        {
            if (remote == null)
            {
                throw new ArgumentNullException("remote");
            }
            this.id = id;
            this.Object = remote;
        }

        /// <summary>
        /// Owning remote object; all traffic of this instance passes through it.
        /// </summary>
        public T Object { get; private set; }

        protected Message SendCommandReceiveResponse(Message command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            // The instance id is applied here and the object id later in Remote, so each helper
            // fills only attribute, index, command code and data.
            return Object.SendCommandReceiveResponse(command.NewCommandFromInstanceId(id));
        }

        protected IReadOnlyList<byte> GetAttribute(byte attr)
        {
            var messageBuilder = new Message.Builder();
            // The second CmdExt byte is 0 for non-indexed access; the indexed methods put the
            // index there.
            messageBuilder.SetCmdExt(new[] { attr, (byte)0 });
            messageBuilder.SetCommandCode((byte)CommandCode.GetAttribute);
            messageBuilder.SetData(new byte[0]);
            var message = SendCommandReceiveResponse(messageBuilder.Build());
            // Checked before Data is returned, so callers never receive an error response's bytes
            // as attribute data; the first data byte goes into ErrorResponseException.
            if (message.Error)
            {
                throw new ErrorResponseException(message.Data[0], null);
            }
            return message.Data;
        }

        protected IReadOnlyList<byte> GetEnumValueAttribute(byte attr)
        {
            return GetAttribute(attr);
        }

        protected IReadOnlyList<UInt16> GetUInt16Attribute(byte attr)
        {
            const int uint16Size = 2;
            var data = GetAttribute(attr);
            // The response must hold whole values: 6 bytes give three UInt16 values, 5 bytes throw
            // InvalidDataException, and 0 bytes give an empty array.
            if ((data.Count % uint16Size) != 0)
            {
                throw new InvalidDataException(ExtensionMethods.Format("Unexpected attribute length ({0} bytes): Not a multiple of the data type length ({1} bytes).", data.Count, uint16Size));
            }

            var uint16Array = new UInt16[data.Count / uint16Size];
            for (var i = 0; i < uint16Array.Length; ++i)
            {
                // Value i is read from bytes 2i and 2i+1, using the same false flag that the
                // UInt16 setters pass to Converter.GetBytes.
                uint16Array[i] = Converter.ToUInt16(new ReadOnlyListSegment<byte>(data, i * uint16Size, uint16Size), false);
            }

            return uint16Array;
        }

        protected IReadOnlyList<UInt32> GetUInt32Attribute(byte attr)
        {
            const int uint32Size = 4;
            // The same length rule applies with 4-byte values: 8 bytes give two values and 10
            // bytes throw.
            var data = GetAttribute(attr);
            if ((data.Count % uint32Size) != 0)
            {
                throw new InvalidDataException(ExtensionMethods.Format("Unexpected attribute length ({0} bytes): Not a multiple of the data type length ({1} bytes).", data.Count, uint32Size));
            }

            var uint32Array = new UInt32[data.Count / uint32Size];
            for (var i = 0; i < uint32Array.Length; ++i)
            {
                uint32Array[i] = Converter.ToUInt32(new ReadOnlyListSegment<byte>(data, uint32Size * i, uint32Size), false);
            }

            return uint32Array;
        }

        protected IReadOnlyList<byte> GetIndexedAttribute(byte attr, byte index)
        {
            var messageBuilder = new Message.Builder();
            // Unlike GetAttribute, the index goes in the second CmdExt byte.
            messageBuilder.SetCmdExt(new[] {attr, index});
            messageBuilder.SetCommandCode((byte)CommandCode.GetIndexedAttribute);
            messageBuilder.SetData(new byte[0]);
            var message = SendCommandReceiveResponse(messageBuilder.Build());
            if (message.Error)
            {
                throw new ErrorResponseException(message.Data[0], null);
            }

            return message.Data;
        }

        protected byte GetIndexedEnumValueAttribute(byte attr, byte index)
        {
            const int BYTE_SIZE = 1;
            var data = GetIndexedAttribute(attr, index);
            // Exactly one byte is required; an empty or longer response throws
            // InvalidDataException.
            if (data.Count != BYTE_SIZE)
            {
                throw new InvalidDataException(ExtensionMethods.Format("Unexpected length of enum value indexed attribute: Expected 1 byte, received {0} bytes", data.Count));
            }

            return data[0];
        }

        protected UInt16 GetIndexedUInt16Attribute(byte attr, byte index)
        {
            const int UINT16_SIZE = 2;
            var data = GetIndexedAttribute(attr, index);
            // An indexed UInt16 must be exactly 2 bytes; unlike GetUInt16Attribute, several values
            // are not accepted.
            if (data.Count != UINT16_SIZE)
            {
                throw new InvalidDataException(ExtensionMethods.Format("Unexpected length of value indexed attribute: Expected {0} bytes, received {1} bytes", UINT16_SIZE, data.Count));
            }

            return Converter.ToUInt16(data, false);
        }

        protected UInt32 GetIndexedUInt32Attribute(byte attr, byte index)
        {
            const int UINT32_SIZE = 4;
            var data = GetIndexedAttribute(attr, index);
            // Exactly 4 bytes are required here.
            if (data.Count != UINT32_SIZE)
            {
                throw new InvalidDataException(ExtensionMethods.Format("Unexpected length of value indexed attribute: Expected {0} bytes, received {1} bytes", UINT32_SIZE, data.Count));
            }

            return Converter.ToUInt32(data, false);
        }

        protected string GetStringAttribute(byte attr)
        {
            // The raw attribute bytes are converted as a whole by Converter.ToString; no length
            // check is made.
            return Converter.ToString(GetAttribute(attr));
        }

        protected void SetAttribute(byte attribute, bool value)
        {
            // Wraps the value in a one-element array so that the IReadOnlyList<bool> overload
            // serializes it.
            SetAttribute(attribute, new[] { value });
        }

        protected void SetAttribute(byte attribute, byte value)
        {
            // A byte array binds to the IReadOnlyList<byte> overload, which sends it unchanged.
            SetAttribute(attribute, new[] {value});
        }

        protected void SetAttribute(byte attribute, String value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // The data buffer holds one byte per character, so a 5-character string is sent as 5
            // bytes.
            var bytes = new byte[value.Length];
            Converter.GetBytes(bytes, value);
            SetAttribute(attribute, bytes);
        }

        protected void SetAttribute(byte attribute, UInt16 value)
        {
            // Goes through the IReadOnlyList<UInt16> overload, which produces 2 data bytes.
            SetAttribute(attribute, new[] { value });
        }

        protected void SetAttribute(byte attribute, IReadOnlyList<bool> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            // Each bool takes one byte at its own position.
            var bytes = new byte[values.Count];
            for (var i = 0; i < values.Count; ++i)
            {
                Converter.GetBytes(new ListSegment<byte>(bytes, i, 1), values[i]);
            }

            SetAttribute(attribute, bytes);
        }

        protected void SetAttribute(byte attribute, IReadOnlyList<UInt16> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            // Two bytes per value: three values become 6 bytes, with value i at offset 2i.
            var bytes = new byte[2 * values.Count];
            for (var i = 0; i < values.Count; ++i)
            {
                Converter.GetBytes(new ListSegment<byte>(bytes, 2 * i, 2), values[i], false);
            }

            SetAttribute(attribute, bytes);
        }

        protected void SetAttribute(byte attribute, IReadOnlyList<byte> values)
        {
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            var messageBuilder = new Message.Builder();
            // A non-indexed set uses index byte 0, like GetAttribute.
            messageBuilder.SetCmdExt(new[] { attribute, (byte)0 });
            messageBuilder.SetCommandCode((byte)CommandCode.SetAttribute);
            messageBuilder.SetData(values);
            var message = SendCommandReceiveResponse(messageBuilder.Build());
            // A failed set throws; on success the response carries nothing back to the caller.
            if (message.Error)
            {
                throw new ErrorResponseException(message.Data[0], null);
            }
        }

        protected void SetIndexedAttribute(byte attribute, byte index, bool value)
        {
            var bytes = new byte[1];
            Converter.GetBytes(bytes, value);
            SetIndexedAttribute(attribute, index, bytes);
        }

        protected void SetIndexedAttribute(byte attribute, byte index, byte value)
        {
            SetIndexedAttribute(attribute, index, new[] {value});
        }

        protected void SetIndexedAttribute(byte attribute, byte index, UInt16 value)
        {
            var bytes = new byte[2];
            // Uses the same false flag as the list UInt16 setter, so indexed and plain writes
            // encode alike.
            Converter.GetBytes(bytes, value, false);
            SetIndexedAttribute(attribute, index, bytes);
        }

        protected void SetIndexedAttribute(byte attribute, byte index, IReadOnlyList<byte> value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var messageBuilder = new Message.Builder();
            // Attribute and index fill CmdExt, and the bytes are sent as data.
            messageBuilder.SetCmdExt(new[] { attribute, index });
            messageBuilder.SetCommandCode((byte)CommandCode.SetIndexedAttribute);
            messageBuilder.SetData(value);
            var message = SendCommandReceiveResponse(messageBuilder.Build());
            if (message.Error)
            {
                throw new ErrorResponseException(message.Data[0], null);
            }
        }
    }

    /// <summary>
    /// Addresses instance 0 of the remote object and adds no members of its own.
    /// </summary>
    class RemoteStatic<T> : RemoteInstance<T> where T : Remote
    {
        protected RemoteStatic(T remote) : base(0, remote)
        {
        }
    }
}
