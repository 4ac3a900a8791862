/*
 * Uses reflection to collect the upgrade steps that take a BlobContainer from a given version up
 * to BlobContainer.CurrentVersion, keyed by target version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace Eldatix.Mitedor.Common.Blob;

public static class BlobUpgrade
{
    public static ReadOnlyDictionary<int, Action<BlobContainer>> GetBlobUpgradeActions(int versionFrom)
    {
        Type typeInfo = typeof(BlobUpgrade);
        var upgradeActions = new Dictionary<int, Action<BlobContainer>>();

        // Starts one past versionFrom: from 3 with CurrentVersion 5 it looks for UpgradeTo4 and
        // UpgradeTo5, and yields an empty dictionary when versionFrom is already current.
        for (int i = versionFrom + 1; i <= BlobContainer.CurrentVersion; i++)
        {
            // Only non-public static methods match, and versions with no such method are skipped.
            MethodInfo methodInfo = typeInfo.GetMethod($"UpgradeTo{i}", BindingFlags.Static | BindingFlags.NonPublic);

            if (methodInfo != null)
            {
                // CreateDelegate throws if the found method's signature doesn't fit
                // Action<BlobContainer>.
                upgradeActions.Add(i, methodInfo.CreateDelegate<Action<BlobContainer>>());
            }
        }

        return new ReadOnlyDictionary<int, Action<BlobContainer>>(upgradeActions);
    }
}
