/*
 * Represents one protocol message as an 8-byte header followed by a data payload, and converts it
 * to and from bytes. The header holds version, source ID, object, instance, attribute, a packed
 * command byte and a little-endian 16-bit data size. ToBytes writes these in that order, and
 * FromBytes reads them back by fixed offset. IsError, IsRequest and CommandCode share the command
 * byte, and each rewrites only its own bits. GetDataSizeFromHeader reads the size from a header
 * alone, so a caller can learn how many data bytes follow before the rest is read.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace TORRELIO.AnybusNetBridge.Communication
{
	public class CommandMessage : ICloneable
	{
		public static readonly byte ProtocolVersion = 16;

		public static readonly int MessageHeaderLength = 8;
		public static readonly int MaximumMessageLength = 1500;

		public static readonly byte MaximumCommandCode = 63;

		const int VersionOffset = 0;
		const int SourceIdOffset = 1;
		const int ObjectOffset = 2;
		const int InstanceOffset = 3;
		const int AttributeOffset = 4;
		const int CommandOffset = 5;
		const int DataSizeOffset = 6;
		const int MessageDataOffset = 8;	// aka Header length

		public byte Version { get; set; }

		public byte SourceID { get; set; }
		public byte Object { get; set; }
		public byte Instance { get; set; }
		public byte Attribute { get; set; }
		/// <summary>
		/// Packs bit 7 as the error flag, bit 6 as request (1) or response (0), and bits 0-5 as the
		/// command code; for example 0xC5 reads as an error request with code 5.
		/// </summary>
		byte command = 0;
		public bool IsError
		{
			get
			{
				return (command & ErrorFlagMask) == ErrorFlagMask;
			}
			set
			{
				if (value)
				{
					command = (byte)(command | ErrorFlagMask);
				}
				else
				{
					command = (byte)(command & ~ErrorFlagMask);
				}
			}
		}
		public bool IsRequest
		{
			get
			{
				return (this.command & MessageTypeMask) == MessageTypeRequest;
			}
			set
			{
				// Reset message type to response (0)
				this.command &= unchecked((byte)~(MessageTypeMask));

				if (value)
				{
					// Set message type to request (1)
					this.command |= MessageTypeRequest;
				}
				else
				{
					this.command |= MessageTypeResponse;
				}
			}
		}
		public byte CommandCode
		{
			get
			{
				return (byte)(command & CommandCodeMask);
			}
			set
			{
				if (value > MaximumCommandCode)
				{
					throw new ArgumentOutOfRangeException("value", "Invalid command code value.");
				}

				// Clears only the code bits, so the error and type bits in bits 6-7 survive the
				// update.
				this.command &= unchecked((byte)~CommandCodeMask);
				this.command |= (byte)(value & CommandCodeMask);
			}
		}

		public ushort DataSize
		{
			get
			{
				// Counted from the payload rather than stored, so the size that ToBytes writes
				// follows the current contents of MessageData.
				return (ushort)this.MessageData.Count();
			}
		}

		public IList<byte> MessageData { get; private set; }

		public CommandMessage()
		{
			this.Version = ProtocolVersion;
			this.MessageData = new List<byte>();
		}

		public object Clone()
		{
			CommandMessage clone = (CommandMessage)this.MemberwiseClone();

			// Replaces the list reference copied by MemberwiseClone with a new list, so adding to
			// the clone's data leaves the original's data unchanged.
			clone.MessageData = this.MessageData.ToList();

			return clone;
		}

		public IEnumerable<byte> ToBytes()
		{
			// The six single-byte fields come first; for 300 data bytes the size 0x012C then
			// follows as 0x2C, 0x01.
			var bytes = new List<byte>() { Version, SourceID, Object, Instance, Attribute, command };

			// make sure the integer is in little endian structure before serializing it
			bytes.AddRange(BitConverter.IsLittleEndian ?
			               BitConverter.GetBytes(DataSize) :
			               BitConverter.GetBytes(DataSize).Reverse());

			bytes.AddRange(this.MessageData);

			return bytes;
		}

		public static CommandMessage FromBytes(IEnumerable<byte> message)
		{
			List<byte> bytes = new List<byte>(message);
			CommandMessage msg = new CommandMessage();
			msg.Version = bytes[VersionOffset];
			msg.SourceID = bytes[SourceIdOffset];
			msg.Object = bytes[ObjectOffset];
			msg.Instance = bytes[InstanceOffset];
			msg.Attribute = bytes[AttributeOffset];
			msg.command = bytes[CommandOffset];


			// Fewer than six input bytes makes an indexer above throw, and fewer than eight leaves
			// ToUInt16 short of its two size bytes, so it throws.
			var dataSizeBytes = bytes.Skip(DataSizeOffset).Take(sizeof(UInt16));
			UInt16 messageDataLength = BitConverter.ToUInt16(BitConverter.IsLittleEndian ?
			                                                 dataSizeBytes.ToArray() :
			                                                 dataSizeBytes.Reverse().ToArray(), 0);
			// Bytes past the declared size are ignored, and if fewer arrive than declared,
			// MessageData simply ends up shorter.
			foreach (byte b in bytes.Skip(MessageDataOffset).Take(messageDataLength))
			{
				msg.MessageData.Add(b);
			}

			return msg;
		}

		/// <summary>
		/// Parses the message header and returns the value of the DataSize field of the message the header belongs to.
		/// </summary>
		/// <returns>The data size from header.</returns>
		/// <param name="messageHeader">Message header.</param>
		public static UInt16 GetDataSizeFromHeader(IEnumerable<byte> messageHeader)
		{
			if (messageHeader == null)
			{
				throw new ArgumentNullException("messageHeader");
			}

			var dataSizeBytes = messageHeader.Skip(DataSizeOffset).Take(sizeof(UInt16));
			
			return BitConverter.ToUInt16(BitConverter.IsLittleEndian ?
			                             dataSizeBytes.ToArray() :
			                             dataSizeBytes.Reverse().ToArray(), 0);
		}

		const byte ErrorFlagMask = 0x80;
		const byte MessageTypeMask = 0x40;
		const byte MessageTypeRequest = 0x40;
		const byte MessageTypeResponse = 0x00;
		const byte CommandCodeMask = 0x3F;
	}
}
