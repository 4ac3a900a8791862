using NuGet.Versioning;
using System;

namespace Eldatix.Mitedor.BrameNia.Electronics
{
	public class FirmwareVersionInformation
	{
		/// <summary>
		/// Version of the firmware
		/// </summary>
		public SemanticVersion Version { get; set; }

		/// <summary>
		/// Time when the firmware was built
		/// </summary>
		public DateTime BuildTime { get; set; }

		public override string ToString()
		{
			return $"{(Version == null ? "?.?.?" : Version.ToNormalizedString())} - {BuildTime}";
		}
	}
}
