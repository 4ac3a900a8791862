using System;
using System.Linq;
using System.Reflection;
using ProtoBuf;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel;

/// <summary>
/// The exception that is thrown when the cut file does not follow the expected format.
/// </summary>
public class CutFileFormatException : Exception
{
	public CutFileFormatException()
	{
	}

	public CutFileFormatException(string message) : base(message)
	{
	}

	public CutFileFormatException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

/// <summary>
/// Represents cut file information.
/// </summary>
[ProtoContract]
[CompatibilityLevel(CompatibilityLevel.Level300)]
internal class CutFileInformation
{
	/// <summary>
	/// The current version of the cut file information structure.
	/// </summary>
	public const int CurrentVersion = 1;

	/// <summary>
	/// Specifies the version of the cut file information structure.
	/// </summary>
	[ProtoMember(1)]
	public int? Version
	{
		get;
		set;
	} = CurrentVersion;

	/// <summary>
	/// Specifies algorithm used for compressing cut data, if any.
	/// </summary>
	[ProtoMember(2)]
	public CompressionAlgorithm? Compression
	{
		get;
		set;
	}

	/// <summary>
	/// Produces a concatenation of the string representation of all fields, which can be used
	/// for various purposes: calculating a content hash or comparing instances.	
	/// </summary>
	public string GetHashString()
	{
		var builder = new System.Text.StringBuilder();

		var fieldWithIndex = GetType().GetProperties()
			.Where(prop => Attribute.IsDefined(prop, typeof(ProtoMemberAttribute)))
			.OrderBy(p => ((ProtoMemberAttribute)p.GetCustomAttributes(typeof(ProtoMemberAttribute)).Single()).Tag);

		foreach (var field in fieldWithIndex)
		{
			builder.Append(field.GetValue(this)?.ToString() ?? string.Empty);
		}

		return builder.ToString();
	}
}
