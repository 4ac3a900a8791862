/*
 * Builds a read-only map from target version number to a delegate that upgrades a BlobContainer.
 * The delegates come from reflection over private static methods named "UpgradeTo" plus the
 * version. Only versions above versionFrom and up to 4 are checked, and any version without such a
 * method is skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.Electronics;
using System.Collections.ObjectModel;

namespace Eldatix.Mitedor.BrameNia.Tooling.BlobUpgrades
{
    public static class BlobUpgradeApp
    {
        public static ReadOnlyDictionary<int, Action<BlobContainer>> GetBlobUpgradeActions(int versionFrom)
        {
            var type = typeof(BlobUpgradeApp);
            var dictionary = new Dictionary<int, Action<BlobContainer>>();
            // For example, versionFrom 1 looks for UpgradeTo2, UpgradeTo3 and UpgradeTo4. A
            // versionFrom of 4 or more gives an empty map.
            for (int i = versionFrom + 1; i <= 4; i++)
            {
                var methodInfo = type.GetMethod("UpgradeTo" + i, BindingFlags.Static | BindingFlags.NonPublic);
                if (methodInfo != null)
                {
                    // CreateDelegate throws if a matching method does not take one BlobContainer
                    // and return void.
                    dictionary.Add(i, (Action<BlobContainer>)methodInfo.CreateDelegate(typeof(Action<BlobContainer>)));
                }
            }

            return new ReadOnlyDictionary<int, Action<BlobContainer>>(dictionary);
        }
    }
}
