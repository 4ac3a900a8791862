/*
 * Carries an error response message as an exception and keeps it across serialization by storing
 * the message's bytes from ToBytes and rebuilding it with FromBytes, so the header fields and data
 * survive the round trip.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace TORRELIO.AnybusNetBridge.Communication
{
	[Serializable]
	public class ErrorResponseException : Exception
	{
		const int CurrentVersion = 1;

		const string VersionKey = "Version";
		const string ErrorResponseMessageKey = "ErrorResponseMessage";

		internal CommandMessage ErrorResponseMessage { get; private set; }

		internal ErrorResponseException(CommandMessage errorResponse)
		{
			if (errorResponse == null)
			{
				throw new ArgumentNullException("errorResponse");
			}

			ErrorResponseMessage = errorResponse;
		}

		protected ErrorResponseException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			if(info == null)
			{
				throw new ArgumentNullException("info");
			}

			// Expects the byte array that GetObjectData stored under the same key, and its header
			// must be complete for FromBytes to parse it.
			var commandMessageBytes = (byte[])info.GetValue(ErrorResponseMessageKey, typeof(byte[]));
			ErrorResponseMessage = CommandMessage.FromBytes(commandMessageBytes);
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			base.GetObjectData(info, context);

			info.AddValue(VersionKey, CurrentVersion);
			info.AddValue(ErrorResponseMessageKey, ErrorResponseMessage.ToBytes().ToArray());
		}
	}
}
