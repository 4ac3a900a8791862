namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob
{
	using System.IO;
	using ProtoBuf;
	using ProtoBuf.Meta;

	/// <summary>
	/// A blob specification as stored on the chip: the protobuf of the specification behind its 4-byte length
	/// (the layout OldBlobConverter reads).
	/// </summary>
	public interface IBlobSpecification
	{
		byte[] GetBytes()
		{
			using var stream = new MemoryStream();
			Serializer.NonGeneric.SerializeWithLengthPrefix(stream, this, PrefixStyle.Fixed32, 0);
			return stream.ToArray();
		}

		void InitializeFromByteArray(byte[] bytes)
		{
			using var stream = new MemoryStream(bytes);
			RuntimeTypeModel.Default.DeserializeWithLengthPrefix(stream, this, GetType(), PrefixStyle.Fixed32, 0);
		}
	}
}
