using System.Net.NetworkInformation;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Licensing
{   
    public enum LicenseStatus
    {
        NotActivated,
        Expired,
        GracePeriod,
        Activated
    }

    /// <summary>
    /// Status showing if the local license file could be opened.
    /// </summary>
    public enum LicenseResponseStatus
    {
        None,
        /// <summary>
        /// We are loaded with a License from the server
        /// </summary>
        ResponseFromServer,
        /// <summary>
        /// We are loaded with a License in a older file
        /// </summary>
        ResponseFromFile,
        /// <summary>
        /// We are loaded with a License in a older file and need to ask for a new key soon
        /// </summary>
        RequireKeyInput,
        /// <summary>
        /// We do not connect to the internet and dont use a file
        /// </summary>
        NoInternetConnection,
        /// <summary>
        /// We connect to the internet but that machine is wrongly set
        /// </summary>
        TimeDifferenceFromServerTooBig,
        /// <summary>
        /// Error code to show that time is not accurate enough to be able to grant 3+14 days offline rule
        /// </summary>
        RequireOnlineCheck
    }

    internal enum LicenseServerResponseState
    {
        NotSet,
        ValidResponseNoLicense,
        ValidResponseLicense,
        InvalidResponse,
        CouldNotConnect,
        MissingKey
    }
}
