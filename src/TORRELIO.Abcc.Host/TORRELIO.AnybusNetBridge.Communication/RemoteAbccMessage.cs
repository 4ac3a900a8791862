namespace TORRELIO.AnybusNetBridge.Communication
{
	/// <summary>
	/// The remote counterpart of the ABCC Message Objects.
	/// </summary>
	/// <seealso cref="TORRELIO.AnybusNetBridge.Communication.RemoteObjectBase" />
	public class RemoteAbccMessage : RemoteObjectBase
	{
		const byte AbccMessageObjectId = 0x02;

		public override byte ObjectId
		{
			get
			{
				return AbccMessageObjectId;
			}
		}

		public RemoteAbccMessage(CommandChannel channel)
			: base(channel)
		{ }
	}
}
