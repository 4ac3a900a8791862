/*
 * Shape of the JSON stored in the encrypted license file: the owner id, the last online validation
 * and access times, the serial-to-license-id map and the cached server responses per serial.
 */
using System;
using System.Collections.Generic;
using RALBETO.LicenseManagement.Mitedor.Core.Model;

namespace Eldatix.Mitedor.BrameNia.Licensing.V2
{
    public class LicenseFile
    {
        public string Id { get; set; }
        public DateTime LastValidatedOnline { get; set; }
        public DateTime LastAccessed { get; set; }
        public Dictionary<string, string> SerialLicenseDictionary { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, LicenseResponseInfo> LicenseResponseCache { get; set; } = new Dictionary<string, LicenseResponseInfo>();
    }
}
