/*
 * Pairs a flag for whether a value is being overridden with the response to use, defaulting to
 * false and null.
 */
using Eldatix.Mitedor.BrameNia.Protocols.Mivelin;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	public class OverrideRequest<T>
	{
		public bool IsOverriding { get; }
		public ValueResponse<T> Response { get; set; }

		public OverrideRequest(bool isOverriding = false, ValueResponse<T> response = null)
		{
			IsOverriding = isOverriding;
			Response = response;
		}
	}
}
