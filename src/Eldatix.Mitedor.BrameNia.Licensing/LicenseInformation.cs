/*
 * Holds a license's dates, status and feature names as GetLicenseInformation fills them, plus the
 * number of offline-usage days left since the last online validation.
 */
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.Licensing
{
    public class LicenseInformation
    {
        public DateTime ExpirationDate { get; set; }
        public List<string> LicensedFeatures { get; } = new List<string>();
        public DateTime GracePeriodEndDate { get; set; }
        public DateTime LastValidatedOnline { get; set; }
        public LicenseStatus Status { get; set; }
        public LicenseResponseStatus ResponseStatus { get; set; }
        public int DaysOfOfflineUsage { get; set; }
        public int DaysLeft => GetDaysLeft(LastValidatedOnline, DaysOfOfflineUsage);

        public bool HasFeature(string feature)
        {
            return LicensedFeatures.Contains(feature);
        }

        /// <summary>
        /// Counts whole calendar days: validated on the 1st with 7 offline days gives the 9th minus
        /// today, which is 5 on the 4th and 0 on the 9th.
        /// </summary>
        public static int GetDaysLeft(DateTime LastValidatedOnline, int DaysOfOfflineUsage)
        {
            return LastValidatedOnline.Date.AddDays(DaysOfOfflineUsage + 1).Subtract(DateTime.Today).Days;
        }
    }
}
