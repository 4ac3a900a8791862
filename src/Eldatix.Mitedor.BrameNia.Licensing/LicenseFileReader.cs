/*
 * Lists the possible outcomes of opening a license file: success, a missing file, a bad checksum,
 * a bad format, an invalid last-accessed time, or a general error.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Eldatix.Mitedor.Common.Logging;
using System.Text.Json;

namespace Eldatix.Mitedor.BrameNia.Licensing
{
    public enum LicenseFileOpenResult
    {
        Success,
        FileNotFound,
        InvalidChecksum,
        InvalidFormat,
        InvalidLastAccessedTime,
        Error,
    }
}
