/*
 * Closed set of data types, each carrying a numeric id, a value width and a display name, with the
 * private constructor limiting instances to the twelve static fields. Callers convert a type
 * implicitly to byte, int or string, read Size to learn how wide a value is, and map a received id
 * back with GetById, which scans Values.
 */
using System;
using System.Collections.Generic;

namespace TORRELIO.Abcc.Host.enums
{
    public class DataType
    {
        private readonly int id;
        private readonly string name;
        private readonly int size;

        /// <summary>
        /// The parameters are ordered id, size, name, unlike the fields, so a new entry must pass
        /// its width second.
        /// </summary>
        private DataType(int id, int size, string name)
        {
            this.id = id;
            this.name = name;
            this.size = size;
        }

        public static readonly DataType Bool = new DataType(0, 1, "BOOL");
        public static readonly DataType SInt8 = new DataType(1, 1, "SINT8");
        public static readonly DataType SInt16 = new DataType(2, 2, "SINT16");
        public static readonly DataType SInt32 = new DataType(3, 4, "SINT32");
        public static readonly DataType UInt8 = new DataType(4, 1, "UINT8");
        public static readonly DataType UInt16 = new DataType(5, 2, "UINT16");
        public static readonly DataType UInt32 = new DataType(6, 4, "UINT32");
        public static readonly DataType Char = new DataType(7, 1, "CHAR");
        public static readonly DataType Enum = new DataType(8, 1, "ENUM");
        /// <summary>
        /// Ids jump from 8 to 16, so ids 9 through 15 have no entry and GetById throws for them.
        /// </summary>
        public static readonly DataType SInt64 = new DataType(16, 8, "SINT64");
        public static readonly DataType UInt64 = new DataType(17, 8, "UINT64");
        public static readonly DataType Float = new DataType(18, 4, "FLOAT");

        /// <summary>
        /// Width of one value, e.g. 4 for SInt32 and 8 for UInt64.
        /// </summary>
        public int Size
        {
            get { return size; }
        }

        /// <summary>
        /// The cast keeps only the low eight bits of id, which loses nothing because every id here
        /// is at most 18.
        /// </summary>
        public static implicit operator byte(DataType type)
        {
            if (type == null) throw new ArgumentNullException("type");
            return (byte)type.id;
        }

        public static implicit operator int(DataType type)
        {
            if (type == null) throw new ArgumentNullException("type");
            return type.id;
        }

        public static implicit operator string(DataType type)
        {
            if (type == null) throw new ArgumentNullException("type");
            return type.name;
        }

        /// <summary>
        /// Returns the first entry in Values whose id matches, so GetById(18) gives Float; an
        /// unknown id throws ArgumentException.
        /// </summary>
        public static DataType GetById(int id)
        {
            foreach (var value in Values)
            {
                if (value.id == id) return value;
            }

            throw new ArgumentException(string.Format("Could not find a data type with id {0:d}.", id));
        }

        public static IEnumerable<DataType> Values
        {
            get
            {
                yield return Bool;
                yield return SInt8;
                yield return SInt16;
                yield return SInt32;
                yield return UInt8;
                yield return UInt16;
                yield return UInt32;
                yield return Char;
                yield return Enum;
                yield return SInt64;
                yield return UInt64;
                yield return Float;
            }
        }
    }
}
