/*
 * Converts between .NET values (scalars and sequences of the supported primitive types, plus
 * strings) and the byte sequences sent over the fieldbus. Text uses ISO-8859-1 and multi-byte
 * numbers use a byte order the caller picks. ConvertToBytes dispatches on the runtime type of the
 * object. The IList overload of ConvertFromBytes checks its input and forwards to the
 * IReadOnlyList overload, which checks again and decodes. Both decode paths get the expected byte
 * count from GetFieldbusSizeOfType, and the lazily created encoding is the only shared state.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TORRELIO.Common.Abcc;

/// <summary>
/// Converts .NET values to their fieldbus byte representation (and vice versa).
/// </summary>
public static class DataTypeConverter
{
	/// <summary>
	/// Lazy builds the encoding on first access and hands the same instance to every later caller.
	/// ISO-8859-1 maps each character it covers to exactly one byte, so a string's byte count
	/// equals its length.
	/// </summary>
	private static readonly Lazy<Encoding> stringEncoding = new Lazy<Encoding>(() => Encoding.GetEncoding("ISO-8859-1"));

	public static Encoding StringEncoding
	{
		get
		{
			return stringEncoding.Value;
		}
	}

	/// <summary>
	/// Gets a list of all supported value types.
	/// </summary>
	public static IList<Type> SupportedTypes { get; } = Array.AsReadOnly(new Type[]
	{
		typeof (bool),
		typeof (sbyte),
		typeof (short),
		typeof (int),
		typeof (long),
		typeof (byte),
		typeof (ushort),
		typeof (uint),
		typeof (ulong),
		typeof (char),
		typeof (string),
		typeof (float)
	});

	/// <summary>
	/// Checks if the type is supported.
	/// </summary>
	public static bool IsSupportedType(Type type)
	{
		// This is an exact match against the twelve listed types, so a nullable such as
		// typeof(int?) or an array type such as typeof(int[]) counts as unsupported.
		return SupportedTypes.Contains(type);
	}

	/// <summary>
	/// Returns the number of bytes the type is comprised of on the fieldbus.
	/// </summary>
	public static int GetFieldbusSizeOfType(this Type type)
	{
		if (IsSupportedType(type) == false)
			throw new ArgumentException(nameof(type));

		// A string has no fixed size, so this returns the size of one character rather than of the
		// whole string. ConvertFromBytes skips its count check for strings for this reason.
		if (type == typeof(string))
			type = typeof(char); // Strings are converted to char arrays internally

		// Marshal.SizeOf reports the unmanaged size of bool as 4 bytes, but the fieldbus carries a
		// bool in a single byte.
		if (type == typeof(bool))
			return 1;

		// This is the marshaled unmanaged size, for example 2 for short, 4 for int and float, and
		// 8 for long and ulong.
		return Marshal.SizeOf(type);
	}

	/// <summary>
	/// Converts a .NET value to bytes.
	///
	/// For multi-byte value types the result depends on the CPU architecture.
	///
	/// For arrays of multiple values the concatenation of the individual conversions is returned.
	/// </summary>
	/// <param name="toLittleEndian">Whether or not the value should be converted into little endian or not.</param>
	/// <returns>
	/// - For scalar values the enumeration is expected to contain a single value.
	/// - For array values multiple values may be contained.
	/// </returns>
	public static IEnumerable<byte> ConvertToBytes(this object abccValue, bool toLittleEndian)
	{
		ArgumentNullException.ThrowIfNull(abccValue);

		IEnumerable<byte> value;

		// Scalars are matched by exact runtime type, while sequences are matched with "is
		// IEnumerable<T>", so arrays, lists and LINQ queries all work. A string is caught by its
		// exact-type branch before the IEnumerable<char> branch.
		if (abccValue.GetType() == typeof(bool))
		{
			// BitConverter gives one byte, 1 or 0, so byte order does not apply.
			value = BitConverter.GetBytes((bool)abccValue);
		}
		else if (abccValue is IEnumerable<bool> boolValues)
		{
			// Each bool takes a whole byte with no bit packing, so {true, false, true} becomes 01
			// 00 01. The projection is deferred and only runs when the result is enumerated.
			value = boolValues.Select(item => (byte)(item ? 1 : 0));
		}
		else if (abccValue.GetType() == typeof(sbyte))
		{
			// The cast reinterprets the two's-complement bits, so -1 becomes 0xFF.
			value = new byte[] { (byte)((sbyte)abccValue) };
		}
		else if (abccValue is IEnumerable<sbyte> sbyteValues)
		{
			value = sbyteValues.Select(item => (byte)item);
		}
		else if (abccValue.GetType() == typeof(short))
		{
			// Bytes are swapped only when the host order differs from the requested order. On a
			// little-endian host with toLittleEndian false, 0x1234 gives 34 12 from GetBytes, and
			// reversing it yields 12 34.
			if (BitConverter.IsLittleEndian != toLittleEndian)
			{
				value = BitConverter.GetBytes((short)abccValue)
						.Reverse();
			}
			else
			{
				value = BitConverter.GetBytes((short)abccValue);
			}
		}
		else if (abccValue is IEnumerable<short> shortValues)
		{
			// Each element is swapped on its own and then appended, so element order is kept. With
			// big-endian output, {1, 2} becomes 00 01 00 02, and an empty sequence gives no bytes.
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (short item in shortValues)
			{
				if (BitConverter.IsLittleEndian != toLittleEndian)
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item)
							.Reverse());
				}
				else
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item));
				}
			}

			value = dynamicResult;
		}
		else if (abccValue.GetType() == typeof(int))
		{
			if (BitConverter.IsLittleEndian != toLittleEndian)
			{
				value = BitConverter.GetBytes((int)abccValue)
						.Reverse();
			}
			else
			{
				value = BitConverter.GetBytes((int)abccValue);
			}
		}
		else if (abccValue is IEnumerable<int> intValues)
		{
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (int item in intValues)
			{
				if (BitConverter.IsLittleEndian != toLittleEndian)
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item)
							.Reverse());
				}
				else
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item));
				}
			}

			value = dynamicResult;
		}
		else if (abccValue.GetType() == typeof(long))
		{
			if (BitConverter.IsLittleEndian != toLittleEndian)
			{
				value = BitConverter.GetBytes((long)abccValue)
						.Reverse();
			}
			else
			{
				value = BitConverter.GetBytes((long)abccValue);
			}
		}
		else if (abccValue is IEnumerable<long> longValues)
		{
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (long item in longValues)
			{
				if (BitConverter.IsLittleEndian != toLittleEndian)
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item)
							.Reverse());
				}
				else
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item));
				}
			}

			value = dynamicResult;
		}
		else if (abccValue.GetType() == typeof(byte))
		{
			value = new[] { (byte)abccValue };
		}
		else if (abccValue is IEnumerable<byte> byteValues)
		{
			// The caller's byte sequence is returned unchanged as the same instance, without
			// copying or reordering.
			value = byteValues;
		}
		else if (abccValue.GetType() == typeof(ushort))
		{
			if (BitConverter.IsLittleEndian != toLittleEndian)
			{
				value = BitConverter.GetBytes((ushort)abccValue)
						.Reverse();
			}
			else
			{
				value = BitConverter.GetBytes((ushort)abccValue);
			}
		}
		else if (abccValue is IEnumerable<ushort> ushortValues)
		{
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (ushort item in ushortValues)
			{
				if (BitConverter.IsLittleEndian != toLittleEndian)
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item)
							.Reverse());
				}
				else
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item));
				}
			}

			value = dynamicResult;
		}
		else if (abccValue.GetType() == typeof(uint))
		{
			if (BitConverter.IsLittleEndian != toLittleEndian)
			{
				value = BitConverter.GetBytes((uint)abccValue)
						.Reverse();
			}
			else
			{
				value = BitConverter.GetBytes((uint)abccValue);
			}
		}
		else if (abccValue is IEnumerable<uint> uintValues)
		{
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (uint item in uintValues)
			{
				if (BitConverter.IsLittleEndian != toLittleEndian)
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item)
							.Reverse());
				}
				else
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item));
				}
			}

			value = dynamicResult;
		}
		else if (abccValue.GetType() == typeof(ulong))
		{
			if (BitConverter.IsLittleEndian != toLittleEndian)
			{
				value = BitConverter.GetBytes((ulong)abccValue)
						.Reverse();
			}
			else
			{
				value = BitConverter.GetBytes((ulong)abccValue);
			}
		}
		else if (abccValue is IEnumerable<ulong> ulongValues)
		{
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (ulong item in ulongValues)
			{
				if (BitConverter.IsLittleEndian != toLittleEndian)
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item)
							.Reverse());
				}
				else
				{
					dynamicResult = dynamicResult.Concat(BitConverter.GetBytes(item));
				}
			}

			value = dynamicResult;
		}
		else if (abccValue.GetType() == typeof(string))
		{
			// No length prefix or terminator is added and byte order is ignored. Characters
			// outside ISO-8859-1 are replaced by the encoding's default fallback.
			value = StringEncoding.GetBytes((string)abccValue);
		}
		else if (abccValue.GetType() == typeof(char))
		{
			value = StringEncoding.GetBytes(new[] { (char)abccValue });
		}
		else if (abccValue is IEnumerable<char> charValues)
		{
			value = StringEncoding.GetBytes(charValues.ToArray());
		}
		else if (abccValue.GetType() == typeof(float))
		{
			// The IEEE 754 single-precision bytes follow the same rule: they are swapped only when
			// host and requested order differ.
			value = BitConverter.IsLittleEndian != toLittleEndian
				? BitConverter.GetBytes((float)abccValue).Reverse()
				: BitConverter.GetBytes((float)abccValue);
		}
		else if (abccValue is IEnumerable<float> floatValues)
		{
			IEnumerable<byte> dynamicResult = new byte[] { };

			foreach (float item in floatValues)
			{
				dynamicResult = dynamicResult.Concat(BitConverter.IsLittleEndian != toLittleEndian
					? BitConverter.GetBytes(item).Reverse()
					: (IEnumerable<byte>)BitConverter.GetBytes(item));
			}

			value = dynamicResult;
		}
		else
			throw new NotSupportedException("Values of type " + abccValue.GetType()
					.Name + " is not yet supported.");

		// For several branches the result is a deferred LINQ chain, so each enumeration evaluates
		// it again.
		return value;
	}

	/// <summary>
	/// Converts bytes to a .NET value type.
	///
	/// For multi-byte value types the result depends on the CPU architecture.
	/// </summary>
	/// <param name="isLittleEndian">Whether or not the value is little endian or not.</param>
	public static object ConvertFromBytes(this IList<byte> value, Type type, bool isLittleEndian)
	{
		ArgumentNullException.ThrowIfNull(value);
		ArgumentNullException.ThrowIfNull(type);

		if (IsSupportedType(type) == false)
			throw new ArgumentException(nameof(type));

		// Fixed-size types need an exact byte count, for example 4 for int and 1 for bool. A
		// string accepts any count, including zero.
		if (value.Count != GetFieldbusSizeOfType(type)
			&& type != typeof(string))
		{
			throw new ArgumentException("The number of bytes does not match the type.");
		}

		// The cast picks the IReadOnlyList overload, so this call forwards to it instead of
		// calling itself again.
		return ConvertFromBytes((IReadOnlyList<byte>)value.AsReadOnly(), type, isLittleEndian);
	}

	/// <summary>
	/// Converts bytes to a .NET value type.
	///
	/// For multi-byte value types the result depends on the CPU architecture.
	/// </summary>
	/// <param name="isLittleEndian">Whether or not the value is little endian or not.</param>
	public static object ConvertFromBytes(this IReadOnlyList<byte> value, Type type, bool isLittleEndian)
	{
		ArgumentNullException.ThrowIfNull(value);
		ArgumentNullException.ThrowIfNull(type);

		if (IsSupportedType(type) == false)
			throw new ArgumentException(nameof(type));

		if (value.Count != GetFieldbusSizeOfType(type)
			&& type != typeof(string))
		{
			throw new ArgumentException("The number of bytes does not match the type.");
		}

		// Lazy means the copy, and the reversal when host order differs, happens only for the
		// multi-byte branches. Single-byte types and text read the bytes directly. For example,
		// big-endian 00 00 01 00 on a little-endian host is reversed to 00 01 00 00, which ToInt32
		// reads as 256.
		var swappedBytes = new Lazy<byte[]>(() => isLittleEndian != BitConverter.IsLittleEndian
			? value.Reverse()
					.ToArray()
			: value.ToArray());

		if (type == typeof(bool))
		{
			// Any nonzero byte reads as true, not only 1.
			return value[0] != 0;
		}
		else if (type == typeof(sbyte))
		{
			// In the default unchecked context, 0xFF reads back as -1, which mirrors
			// ConvertToBytes.
			return (sbyte)value[0];
		}
		else if (type == typeof(short))
		{
			return BitConverter.ToInt16(swappedBytes.Value, 0);
		}
		else if (type == typeof(int))
		{
			return BitConverter.ToInt32(swappedBytes.Value, 0);
		}
		else if (type == typeof(long))
		{
			return BitConverter.ToInt64(swappedBytes.Value, 0);
		}
		else if (type == typeof(byte))
		{
			return value[0];
		}
		else if (type == typeof(ushort))
		{
			return BitConverter.ToUInt16(swappedBytes.Value, 0);
		}
		else if (type == typeof(uint))
		{
			return BitConverter.ToUInt32(swappedBytes.Value, 0);
		}
		else if (type == typeof(ulong))
		{
			return BitConverter.ToUInt64(swappedBytes.Value, 0);
		}
		else if (type == typeof(char))
		{
			// The size check allows exactly one byte here, and that byte decodes to exactly one
			// character.
			return StringEncoding.GetString(value.ToArray())[0];
		}
		else if (type == typeof(string))
		{
			// All bytes are decoded, so an empty list yields an empty string.
			return StringEncoding.GetString(value.ToArray());
		}
		else if (type == typeof(float))
		{
			return BitConverter.ToSingle(swappedBytes.Value, 0);
		}

		// Unsupported types are rejected earlier, so this line is reached only when SupportedTypes
		// lists a type that no branch above handles.
		throw new NotSupportedException("The type " + type.Name + " is not yet supported.");
	}
}
