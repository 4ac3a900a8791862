using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
    /// <summary>
    /// Info
    /// </summary>
    public class LicenseInformation
    {
       
        /// <summary>
        /// Gets the remaining offline number of days to validate the license online..
        /// </summary>
        public int OfflineNumberOfDays { get; internal set; }
        public int OfflineNumberOfDaysRemaining { get; internal set; }

        /// <summary>
        /// Gets the license state.
        /// </summary>
        public WarningState Status { get; internal set; }

        /// <summary>
        /// Gets the status info text.
        /// </summary>
        public string? StatusText { get; internal set; }

        /// <summary>
        /// Gets the license expiration date time UTC.
        /// </summary>
        public DateTime ExpirationDate { get; internal set; }

        /// <summary>
        /// Gets the last successful validation date time UTC.
        /// </summary>
        public DateTime LastValidatedOnlineDate { get; internal set; }

        /// <summary>
        /// Gets a value indicating whether license is a perpetual license.
        /// </summary>
        public bool IsPerpetual { get; internal set; }
    }
}
