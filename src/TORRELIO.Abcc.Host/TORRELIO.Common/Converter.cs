using TORRELIO.Common.Abcc;

namespace TORRELIO.Common;

/// <summary>
/// Converts values to and from their byte representation, written into or read from a given list of bytes.
/// Strings use <see cref="DataTypeConverter.StringEncoding"/>; multi-byte values are little endian unless big endian is asked for.
/// </summary>
public static class Converter
{
	/// <summary>
	/// Formats bytes as two-digit hexadecimal numbers, separated by <paramref name="separator"/>.
	/// </summary>
	public static string ToHexString(IEnumerable<byte> bytes, string separator)
	{
		ArgumentNullException.ThrowIfNull(bytes);

		return string.Join(separator, bytes.Select(item => item.ToString("X2")));
	}

	public static bool ToBool(IReadOnlyList<byte> input) => ToUInt8(input) != 0;

	public static byte ToUInt8(IReadOnlyList<byte> input)
	{
		ArgumentNullException.ThrowIfNull(input);

		return input[0];
	}

	public static short ToInt16(IReadOnlyList<byte> input, bool bigEndian) => (short)Read(input, 2, bigEndian);

	public static ushort ToUInt16(IReadOnlyList<byte> input, bool bigEndian) => (ushort)Read(input, 2, bigEndian);

	public static int ToInt32(IReadOnlyList<byte> input, bool bigEndian) => (int)Read(input, 4, bigEndian);

	public static uint ToUInt32(IReadOnlyList<byte> input, bool bigEndian) => Read(input, 4, bigEndian);

	/// <summary>
	/// Decodes a string, which ends at the first zero byte or at the end of the input.
	/// </summary>
	public static string ToString(IReadOnlyList<byte> input)
	{
		ArgumentNullException.ThrowIfNull(input);

		return DataTypeConverter.StringEncoding.GetString(input.TakeWhile(item => item != 0).ToArray());
	}

	public static void GetBytes(IList<byte> output, bool value) => GetBytes(output, (byte)(value ? 1 : 0));

	public static void GetBytes(IList<byte> output, byte value)
	{
		ArgumentNullException.ThrowIfNull(output);

		output[0] = value;
	}

	public static void GetBytes(IList<byte> output, short value, bool bigEndian) => Write(output, (ushort)value, 2, bigEndian);

	public static void GetBytes(IList<byte> output, ushort value, bool bigEndian) => Write(output, value, 2, bigEndian);

	public static void GetBytes(IList<byte> output, int value, bool bigEndian) => Write(output, (uint)value, 4, bigEndian);

	public static void GetBytes(IList<byte> output, uint value, bool bigEndian) => Write(output, value, 4, bigEndian);

	/// <summary>
	/// Writes the encoded string to the start of <paramref name="output"/>.
	/// </summary>
	public static void GetBytes(IList<byte> output, string value)
	{
		ArgumentNullException.ThrowIfNull(output);
		ArgumentNullException.ThrowIfNull(value);

		var bytes = DataTypeConverter.StringEncoding.GetBytes(value);
		if (bytes.Length > output.Count)
			throw new ArgumentException($"The string needs {bytes.Length} bytes; only {output.Count} are available.", nameof(value));

		for (var i = 0; i < bytes.Length; i++)
			output[i] = bytes[i];
	}

	private static uint Read(IReadOnlyList<byte> input, int size, bool bigEndian)
	{
		ArgumentNullException.ThrowIfNull(input);

		uint value = 0;
		for (var i = 0; i < size; i++)
			value |= (uint)input[bigEndian ? size - 1 - i : i] << (8 * i);

		return value;
	}

	private static void Write(IList<byte> output, uint value, int size, bool bigEndian)
	{
		ArgumentNullException.ThrowIfNull(output);

		for (var i = 0; i < size; i++)
			output[bigEndian ? size - 1 - i : i] = (byte)(value >> (8 * i));
	}
}
