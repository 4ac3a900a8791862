namespace TORRELIO.AnybusNetBridge.Communication
{
	/// <summary>
	/// The remote counterpart of the ABCC IO Data Objects.
	/// </summary>
	/// <seealso cref="TORRELIO.AnybusNetBridge.Communication.RemoteObjectBase" />
	public class RemoteAbccIOData : RemoteObjectBase
	{
		const byte AbccIODataObjectId = 0x03;

		public override byte ObjectId
		{
			get
			{
				return AbccIODataObjectId;
			}
		}

		public RemoteAbccIOData(CommandChannel channel)
			: base(channel)
		{ }
	}
}
