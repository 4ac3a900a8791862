namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// The steps that bring a data model read from an older cut file up to <see cref="BrameNiaDataModel.CurrentVersion"/>.
    /// </summary>
    internal static class DataModelUpgrade
    {
        /// <summary>
        /// Returns, for each version after <paramref name="fromVersion"/>, the step that upgrades a data model of the
        /// version before it. The current reader reads every field of the older versions as they are (the fields that
        /// they lack stay empty), so a step has no field to move: it marks the model for converting, and the save that
        /// follows the upgrade writes the whole file again in the current format.
        /// </summary>
        internal static IDictionary<int, Func<BrameNiaDataModel, Task>> GetDataModelUpgradeTasks(int fromVersion)
        {
            var upgradeTasks = new Dictionary<int, Func<BrameNiaDataModel, Task>>();
            for (var version = fromVersion + 1; version <= BrameNiaDataModel.CurrentVersion; version++)
            {
                upgradeTasks.Add(version, dataModel =>
                {
                    dataModel.NeedsConverting = true;
                    return Task.CompletedTask;
                });
            }

            return upgradeTasks;
        }
    }
}
