/*
 * Fixed set of command codes, each pairing a one-byte id with a display name, so callers can
 * convert a code implicitly to its byte or its name and look a code up again from a received id.
 * The private constructor means the eight static fields are the only instances, so comparing codes
 * with == by reference is enough to tell them apart.
 */
using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.enums
{
    public class CommandCode
    {
        private readonly byte id;
        private readonly string name;

        private CommandCode(byte id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public static readonly CommandCode GetAttribute = new CommandCode(0x01, "Get_Attribute");
        public static readonly CommandCode SetAttribute = new CommandCode(0x02, "Set_Attribute");
        public static readonly CommandCode Create = new CommandCode(0x03, "Create");
        public static readonly CommandCode Delete = new CommandCode(0x04, "Delete");
        public static readonly CommandCode Reset = new CommandCode(0x05, "Reset");
        public static readonly CommandCode GetEnumString = new CommandCode(0x06, "Get_Enum_String");
        public static readonly CommandCode GetIndexedAttribute = new CommandCode(0x07, "Get_Indexed_Attribute");
        public static readonly CommandCode SetIndexedAttribute = new CommandCode(0x08, "Set_Indexed_Attribute");

        /// <summary>
        /// Throws on null instead of returning a default byte, so a missing code fails at the point
        /// of conversion.
        /// </summary>
        public static implicit operator byte(CommandCode code)
        {
            if (code == null) throw new ArgumentNullException("code");
            return code.id;
        }

        public static implicit operator string(CommandCode code)
        {
            if (code == null) throw new ArgumentNullException("code");
            return code.name;
        }

        /// <summary>
        /// Linear scan of Values that compares the int argument with the byte id: 0x03 returns
        /// Create, while 0 or 0x103 match nothing and throw ArgumentException.
        /// </summary>
        public static CommandCode GetById(int id)
        {
            foreach (var value in Values)
            {
                if (value.id == id) return value;
            }

            throw new ArgumentException(string.Format("Could not find a command code with id {0:d}.", id));
        }

        /// <summary>
        /// Yields lazily in declaration order, so each enumeration walks the same eight codes
        /// afresh.
        /// </summary>
        public static IEnumerable<CommandCode> Values
        {
            get
            {
                yield return GetAttribute;
                yield return SetAttribute;
                yield return Create;
                yield return Delete;
                yield return Reset;
                yield return GetEnumString;
                yield return GetIndexedAttribute;
                yield return SetIndexedAttribute;
            }
        }
    }
}
