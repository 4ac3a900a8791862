/*
 * Tags a property, possibly more than once, with a recording type id given as a Guid string; an
 * unparsable string makes Guid.Parse throw.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true, Inherited = false)]
	public sealed class PointOfInterestRecordingAttribute: Attribute
	{
		public PointOfInterestRecordingAttribute(string typeId)
		{
			this.TypeId = Guid.Parse(typeId);
		}


		public Guid? TypeId { get; }
	}
}
