/*
 * Holds the types used by the online license check. A static defaults class supplies login and
 * license server addresses plus PEM public keys, with one set for test and one for production.
 * OnlineLicenseResponse carries the outcome status, an optional SEP license and the raw HTTP reply
 * text. SepLicenseResponseModel pairs a license with its signature string.
 */
using System.Windows;
using Microsoft.Extensions.Primitives;
using Eldatix.Mitedor.BrameNia.Licensing.Sep;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Licensing.Online
{
    /// <summary>
    /// Every property has a public static setter, so code within the assembly can replace an
    /// endpoint or key at runtime, and every later read sees the new value.
    /// </summary>
    internal static class OnlineLicenseManagerDefaults
    {
        public static string TestLoginServerAddress { get; set; } = "https://login-test.vendor.example";
        public static string TestLicenseServerAddress { get; set; } = "https://licenses-test.vendor.example/licensemanagement/api/";
        public static string TestPublicKey { get; set; } = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7qqkimzqK7ZqDEytm9mTvGfOg0jJp/thVxOAVupl3SOGAyGQiQGeTs9bGNR9ctq4NJO7TtMs4M10b5RU00t4Sg==\n-----END PUBLIC KEY-----";
        public static string ProductionLoginServerAddress { get; set; } = "https://login.vendor.example";
        public static string ProductionLicenseServerAddress { get; set; } = "https://licenses.vendor.example/api/licenses/management/";
        public static string ProductionPublicKey { get; set; } = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3ZTgJXff71hsOE7JeyMORHhpGUO9g0dk8pIA3iGSpj2VgYie6QpveanJbz3L/Iuc2st7C9hz4992AhEnr2qwZQ==\n-----END PUBLIC KEY-----";
    }


    public class OnlineLicenseResponse
    {
        /// <summary>
        /// Status that tells what the license-check resulted in
        /// </summary>
        public OnlineLicenseResponseStatus Status { get; internal set; }
        /// <summary>
        /// Contains SEP-License data
        /// </summary>
        public SepLicenseModel License { get; internal set; } 
        /// <summary>
        /// Both constructors default this to an empty string rather than null when no reply text is
        /// passed.
        /// </summary>
        public string HttpResponse { get; internal set; }  

        /// <summary>
        /// Constructor for OnlineLicenseResponse
        /// </summary>
        /// <param name="responseStatus">License response status</param>
        /// <param name="license">License structure containing all values for the license check</param>
        public OnlineLicenseResponse(OnlineLicenseResponseStatus responseStatus, SepLicenseModel license, string httpResponse = "")
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Trace, "Create new {0} with response status: {1}", nameof(OnlineLicenseResponse), responseStatus);
            }

            Status          = responseStatus;
            License         = license;
            HttpResponse    = httpResponse;
        }

        /// <summary>
        /// Constructor for OnlineLicenseResponse
        /// </summary>
        /// <param name="responseStatus">License response status</param>
        public OnlineLicenseResponse(OnlineLicenseResponseStatus responseStatus, string httpResponse = "")
        {
            if (Log.CheckLogLevel(LogLevel.Debug))
            {
                Log.Write(LogLevel.Trace, "Create new {0} with response status: {1}", nameof(OnlineLicenseResponse), responseStatus);
            }

            Status          = responseStatus;
            // Here License is explicitly null, so callers should check Status before they read
            // License.
            License         = null;
            HttpResponse    = httpResponse;
        }
    }


    public enum OnlineLicenseResponseStatus   
    {
        /// <summary>
        /// NotSet is the first member, so it is the default value (0) of any status that was never
        /// assigned.
        /// </summary>
        NotSet,
        Success,
        ServerError,
        InvalidClientCredentials,
        InvalidLoginRequestURI

    };

    public class SepLicenseResponseModel
    {
        /// <summary>
        /// Neither property has an initializer, so each stays null until it is set.
        /// </summary>
        public string Signature { get; set; }  
        public SepLicenseModel License { get; set; } 
    }
}
