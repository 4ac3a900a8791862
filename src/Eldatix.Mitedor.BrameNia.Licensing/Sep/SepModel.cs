/*
 * Data shapes for a license made of entitlements and their features, plus lookups that search
 * features across every entitlement of the license.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Licensing.Sep
{
    public class EntitlementModel
    {
        public int EntitlementID { get; set; }
        public string ActivationUnit { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public int OnlinePingFrequency { get; set; }
        public int GracePeriod { get; set; }
        public string LicenseModelID { get; set; }
        public string StatusCode { get; set;}
        public List<FeatureModel> Features { get; set; }
    }

    public class FeatureModel
    {
        public string FeatureID { get; set; }
    }

    public class SepLicenseModel
    {
        public string ActivationID { get; set; }
        public DateTime CurrentDateTime { get; set; }
        public List<EntitlementModel> Entitlements { get; set; }
        public bool HasFeature(string feature)
        {
            // Matches FeatureID by exact, case-sensitive equality; a null Entitlements list, or a
            // null Features list on an entitlement reached, throws.
            return Entitlements.Any(e => e.Features.Any(f => f.FeatureID == feature));
        }
        public bool HasFeatures(params string[] features)
        {
            var featureList = Entitlements.SelectMany(e => e.Features.Select(f => f.FeatureID));
            // featureList is lazy, so each requested feature rescans the entitlements; an empty
            // argument returns true, and "A","B" found in different entitlements also returns
            // true.
            return features.All(f => featureList.Contains(f));
        }
    }
}
