/*
 * Holds one attribute value with optional object and instance numbers. It serializes the value as
 * object byte, instance, attribute byte, 16-bit length and value bytes, and writes 0 for a null
 * object or instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRELIO.Abcc.Host.local
{
    /// <summary>
    /// Local attribute representation that can be sent to AB
    /// </summary>
    public class VirtualAttribute
    {
        public byte? ObjectId { get; }
        public ushort? Instance { get; }
        public byte Attribute { get; }
        public IReadOnlyList<byte> Value { get; }

        public VirtualAttribute(byte? objectId, ushort? instance, byte attribute, IEnumerable<byte> value)
        {
            ObjectId = objectId;
            Instance = instance;
            Attribute = attribute;
            // The bytes are copied into a new list when the object is built, so later changes to
            // the source sequence are not seen.
            Value = value.ToList().AsReadOnly();
        }

        public IEnumerable<byte> ToBytes()
        {
            // BitConverter uses machine byte order. Convert.ToUInt16 throws OverflowException
            // above 65535 bytes. On little-endian, object null, instance 1, attribute 5 and value
            // {0xAA} give 00 01 00 05 01 00 AA.
            return new[] { ObjectId ?? 0 }
            .Concat(BitConverter.GetBytes(Instance ?? 0))
            .Concat(new[] { Attribute })
            .Concat(BitConverter.GetBytes(Convert.ToUInt16(Value.Count)))
            .Concat(Value);
        }
    }
}
