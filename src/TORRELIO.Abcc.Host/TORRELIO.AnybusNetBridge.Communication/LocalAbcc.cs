namespace TORRELIO.AnybusNetBridge.Communication
{
	/// <summary>
	/// The local counterpart of the class Abcc.
	/// </summary>
	/// <seealso cref="ILocalObject" />
	public class LocalAbcc : LocalObjectBase<LocalAbccInstance>
	{
		const byte ObjectIdAbcc = 0xFE;
		const byte CurrentRevision = 1;

		public override byte ObjectId
		{
			get
			{
				return ObjectIdAbcc;
			}
		}

		public override byte Revision
		{
			get
			{
				return CurrentRevision;
			}
		}
	}
}
